/*
 * Checks the admin password in the single command field against the stored MailMaxSettings value.
 * A match sets LoggedIn and acks; a mismatch closes the connection after the Nak.
 */
namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdLogin.
	/// </summary>
	internal class CmdLogin : QuickCommand {
		protected override UserCommand Clone() {
			return new CmdLogin();
		}

		public override void Execute() {
			// Any field count other than one is a syntax error, answered without touching the
			// database.
			if (Fields.Length != 1) {
				Nak(Error.Syntax);
				EndCommand();
				return;
			}
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(System.Data.SqlClient.SqlConnection sql) {
			System.Data.SqlClient.SqlDataReader rdr =
				DBPool.ExecuteSingle(sql, "SELECT [Password] FROM MailMaxSettings");
			if (rdr.Read()) {
				string password = rdr.GetString(0);
				// The stored value is compared with the encrypted form of the supplied text, so
				// the column holds the encrypted password.
				string password2 = UserConnection.EncryptPassword(Fields[0]);
				if (password == password2) {
					Parent.LoggedIn = true;
					Ack();
				} else {
					// A wrong password closes the connection once the Nak has been flushed.
					Parent.DisconnectWhenFlushed = true;
					Nak(Error.BadPass);
				}
			} else {
				Nak(Error.InternalSystem);
			}
			rdr.Close();
			EndCommand();
		}
	}
}
