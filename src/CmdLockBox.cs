/*
 * Reports whether a user's mailbox is locked: Ack when it is free, Nak with Error.Locked when it
 * is not.
 */
using System;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdLockBox.
	/// </summary>
	internal class CmdLockBox : NormalCommand {
		protected override UserCommand Clone() {
			return new CmdLockBox();
		}

		public override void Execute() {
			try {
				int userID = GetInt(0);
				int boxID = GetInt(1);
				// The box ID and path are parsed only so that a malformed request naks. Only
				// userID is passed to IsLocked.
				string boxPath = GetStringNonBlank(2);
				if (Parent.IsLocked(userID)) {
					Nak(Error.Locked);
				} else {
					Ack();
				}
			} catch (Exception x) {
				Nak(x.Message);
			}
			EndCommand();
		}
	}
}
