/*
 * Asks the parent connection to register itself as a POPMax instance, named by field 0. A refusal
 * naks and sets the connection to close once the reply is flushed.
 */
using System;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdLiveConnectPOPMax.
	/// </summary>
	internal class CmdLiveConnectPOPMax : NormalCommand {
		protected override UserCommand Clone() {
			return new CmdLiveConnectPOPMax();
		}

		public override void Execute() {
			try {
				// When StartPOPMax returns false, the method returns here, so EndCommand is not
				// called on this path.
				if (!Parent.StartPOPMax(GetStringNonBlank(0))) {
					Parent.DisconnectWhenFlushed = true;
					Nak("Too many copies of POPMax running");
					return;
				}
			} catch (Exception x) {
				Nak(x.Message);
			}
			EndCommand();
		}
	}
}
