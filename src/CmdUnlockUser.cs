/*
 * Parses a user ID and calls Parent.UnlockInBox for it, then acks. A parse or unlock exception
 * naks instead, and the command ends either way.
 */
using System;
using System.Configuration.Install;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.ServiceProcess;

namespace DataMaxNet.Commands {
	internal class CmdUnlockUser : NormalCommand {
		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdUnlockUser();
		}

		public override void Execute() {
			try {
				int userID = GetInt(0);

				Parent.UnlockInBox(userID);
				Ack();
			} catch (Exception e) {
				Nak(e.Message);
			}

			EndCommand();
		}
		#endregion
	}
}
