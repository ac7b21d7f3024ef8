/*
 * Shares one Execute between the user-here and user-gone commands, which differ only by the flag
 * passed to the base constructor. Execute requires an address with exactly one '@' plus an IP. It
 * then calls Parent.AddUser or DropUser and reports the connect or disconnect with the split
 * parts. Any exception naks, and EndCommand runs in both cases.
 */
using System;

namespace DataMaxNet.Commands {
	internal abstract class CmdSMTPUserBase : NormalCommand {
		private bool _here;


		public CmdSMTPUserBase(bool here) {
			_here = here;
		}


		public override void Execute() {
			try {
				string[] n = GetStringNonBlank(0).Split('@');
				if (n.Length != 2) {
					throw new Exception("Invalid e-mail address format");
				}
				int remoteIP;
				remoteIP = GetIP(1);
				// The user count changes only after the address and the IP have both parsed.
				if (_here)
					Parent.AddUser();
				else
					Parent.DropUser();

				if (_here) {
					Parent.ReportConnect(n[0], n[1], remoteIP);
				} else {
					Parent.ReportDisconnect(n[0], n[1], remoteIP);
				}

				Ack();
			} catch (Exception e) {
				Nak(e.Message);
			}

			EndCommand();
		}
	}

	internal class CmdSMTPUserGone : CmdSMTPUserBase {
		public CmdSMTPUserGone() : base(false) { }

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdSMTPUserGone();
		}

		#endregion
	}
}
