/*
 * Optionally resets a user's OverlimitWarningSent column, then asks the parent whether that user
 * is still locked. It naks with Error.Locked if so and acks otherwise.
 */
using System;
using System.Configuration.Install;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.ServiceProcess;

namespace DataMaxNet.Commands {
	internal class CmdUnlockBox : NormalCommand {
		private int _userID;
		private bool _clearWarning;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdUnlockBox();
		}

		public override void Execute() {
			try {
				_userID = GetInt(0);
				// Fields 1 and 3 are parsed only to validate the request; their values are
				// discarded, but a malformed value still naks.
				GetInt(1);
				_clearWarning = GetBool(2);
				GetStringNonBlank(3);

				DBPool.QueueWork(new DBPool.DataOperation(this.Process));

			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql) {
			if (_clearWarning)
			{
				DBPool.ExecuteNonQuery(sql, "UPDATE USERS SET OverlimitWarningSent=0 WHERE ID={0}", _userID);
			}


			if (Parent.IsLocked(_userID)) {
				Nak(Error.Locked);
			} else {
				Ack();
			}

			EndCommand();
		}
		#endregion
	}
}
