/*
 * Asks the parent connection to register itself as a QueueMax instance, named by field 0. A
 * refusal naks and sets the connection to close once the reply is flushed.
 */
using System;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdLiveConnectQueueMax.
	/// </summary>
	internal class CmdLiveConnectQueueMax : NormalCommand {
		protected override UserCommand Clone() {
			return new CmdLiveConnectQueueMax();
		}

		public override void Execute() {
			try {
				// When StartQueueMax returns false, the method returns here, so EndCommand is not
				// called on this path.
				if (!Parent.StartQueueMax(GetStringNonBlank(0))) {
					Parent.DisconnectWhenFlushed = true;
					Nak("Too many copies of QueueMax running");
					return;
				}
			} catch (Exception x) {
				Nak(x.Message);
			}
			EndCommand();
		}
	}
}
