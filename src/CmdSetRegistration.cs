/*
 * Stores a registration name and serial in MailMaxSettings. Execute requires exactly two fields
 * and otherwise naks with a syntax error. Process then runs on the database pool and writes both
 * values, quoted by SqlQuote, in one UPDATE. The UPDATE has no WHERE clause, so every settings row
 * changes.
 */
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Configuration.Install;

namespace DataMaxNet.Commands {
	internal class CmdSetRegistration : NormalCommand {
		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdSetRegistration();
		}

		public override void Execute() {
			if (this.Fields.Length != 2) {
				Nak(Error.Syntax);
				EndCommand();
				return;
			}

			DBPool.QueueWork(new DBPool.DataOperation(this.Process));
		}

		private void Process(SqlConnection sql) {
			SqlCommand sqlCommand = new SqlCommand("UPDATE MailMaxSettings SET RegName=" + DBPool.SqlQuote(this.Fields[0]) + ", Serial=" + DBPool.SqlQuote(this.Fields[1]), sql);

			sqlCommand.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
		#endregion
	}
}
