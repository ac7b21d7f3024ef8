/*
 * Stores a status message in the VirusUpdateStatus column of MailMaxSettings. Execute takes the
 * first field, or an empty string when no fields arrived, and queues Process. Process writes the
 * message, quoted by SqlQuote, in an UPDATE with no WHERE clause and then acks.
 */
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Configuration.Install;

namespace DataMaxNet.Commands {
	internal class CmdSetVirusUpdateStatus : NormalCommand {
		private string _message;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdSetVirusUpdateStatus();
		}

		public override void Execute() {
			if (this.Fields.Length == 0)
				_message = "";
			else
				_message = this.Fields[0];

			DBPool.QueueWork(new DBPool.DataOperation(this.Process));
		}

		private void Process(SqlConnection sql) {
			SqlCommand sqlCommand = new SqlCommand("UPDATE MailMaxSettings SET VirusUpdateStatus=" + DBPool.SqlQuote(_message), sql);

			sqlCommand.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
		#endregion
	}
}
