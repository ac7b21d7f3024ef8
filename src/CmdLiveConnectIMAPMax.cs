/*
 * Asks the parent connection to register itself as an IMAPMax instance, named by field 0. A
 * refusal naks and sets the connection to close once the reply is flushed.
 */
using System;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdLiveConnectIMAPMax.
	/// </summary>
	internal class CmdLiveConnectIMAPMax : NormalCommand {
		protected override UserCommand Clone() {
			return new CmdLiveConnectIMAPMax();
		}

		public override void Execute() {
			try {
				// When StartIMAPMax returns false, the method returns here, so EndCommand is not
				// called on this path.
				if (!Parent.StartIMAPMax(GetStringNonBlank(0))) {
					Parent.DisconnectWhenFlushed = true;
					Nak("Too many copies of IMAPMax running");
					return;
				}
			} catch (Exception x) {
				Nak(x.Message);
			}
			EndCommand();
		}
	}
}
