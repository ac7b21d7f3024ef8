/*
 * Looks up a local part in a domain found by name, or by ID when the name is empty. It replies Y
 * with the user's full name and address, or U when the domain or the user is not found.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace DataMaxNet.Commands {
	internal class CmdVRFYUser : NormalCommand {
		private string _domainName, _localPart;
		private int _domainID;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdVRFYUser();
		}

		public override void Execute() {
			try {
				_localPart = GetStringNonBlank(0);
				_domainName = GetString(1);
				_domainID = GetInt(2);

				DBPool.QueueWork(new DBPool.DataOperation(this.Process));
			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql) {
			SqlDataReader rdr;
			if (_domainName.Length != 0) {
				rdr = DBPool.Execute(sql, "SELECT ID, DomainName FROM Domains where DomainName={0}", _domainName);
			} else {
				rdr = DBPool.Execute(sql, "SELECT ID, DomainName FROM Domains where ID={0}", _domainID);
			}

			if (!rdr.Read()) {
				rdr.Close();
				TagReply("U\r\n");
				EndCommand();
				return;
			} else {
				// The database's domain ID and name replace the request's, so the reply address
				// uses the stored spelling of the domain.
				_domainID = rdr.GetInt32(0);
				_domainName = rdr.GetString(1);
				rdr.Close();
			}

			rdr = DBPool.Execute(sql, "SELECT FirstName, LastName FROM Users where DomainID={0} AND UserName={1}",
				_domainID, _localPart);

			if (rdr.Read()) {
				FieldBuilder fb = new FieldBuilder('Y');
				// Null name parts are skipped: a null first name gives ' Last', and a null last
				// name gives 'First' alone.
				String name = "";
				if (!rdr.IsDBNull(0)) {
					name = rdr.GetString(0);
				}
				if (!rdr.IsDBNull(1)) {
					name = name + " " + rdr.GetString(1);
				}
				fb += name;
				fb += _localPart + "@" + _domainName;
				TagReply(fb);
			} else
				TagReply("U\r\n");

			rdr.Close();
			EndCommand();
		}
		#endregion
	}
}
