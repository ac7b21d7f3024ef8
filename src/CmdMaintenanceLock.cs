/*
 * Tries to take the maintenance lock on a user's inbox. Ack means the lock was taken; a false
 * result from LockInBox is reported as Error.Locked.
 */
using System;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdMaintenanceLock.
	/// </summary>
	internal class CmdMaintenanceLock : NormalCommand {
		protected override UserCommand Clone() {
			return new CmdMaintenanceLock();
		}

		public override void Execute() {
			try {
				int userID = GetInt(0);
				if (Parent.LockInBox(userID)) {
					Ack();
				} else {
					Nak(Error.Locked);
				}
			} catch (Exception x) {
				Nak(x.Message);
			}
			EndCommand();
		}
	}
}
