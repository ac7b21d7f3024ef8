/*
 * Releases the maintenance lock on a user's inbox. It acks whenever the user ID parses, whatever
 * UnlockInBox did.
 */
using System;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdMaintenanceUnlock.
	/// </summary>
	internal class CmdMaintenanceUnlock : NormalCommand {
		protected override UserCommand Clone() {
			return new CmdMaintenanceUnlock();
		}

		public override void Execute() {
			try {
				int userID = GetInt(0);
				Parent.UnlockInBox(userID);
				Ack();
			} catch (Exception x) {
				Nak(x.Message);
			}
			EndCommand();
		}
	}
}
