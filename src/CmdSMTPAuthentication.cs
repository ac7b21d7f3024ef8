/*
 * Reads a non-blank local part, a domain name, a numeric default domain and a non-blank password,
 * then queues Process on the database pool. Process passes them to the inherited Authorize, with
 * an empty string, 0 and an empty string for the last three arguments, and then ends the command.
 * A field parse error naks and ends the command at once.
 */
using System;
using System.Net.Sockets;
using System.Data.SqlClient;

namespace DataMaxNet.Commands {
	internal class CmdSMTPAuthentication : CmdAuthBase {
		private string _localPart, _domainName, _password;
		private int _defaultDomain;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdSMTPAuthentication();
		}

		public override void Execute() {
			try {
				_localPart = GetStringNonBlank(0);
				_domainName = GetString(1);
				_defaultDomain = GetInt(2);
				_password = GetStringNonBlank(3);

				DBPool.QueueWork(new DBPool.DataOperation(this.Process));
			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql) {
			Authorize(sql, _localPart, _domainName, _defaultDomain, _password, "", 0, "");
			EndCommand();
		}
		#endregion
	}
}
