/*
 * Asks the parent connection to register itself as an SMTPMax instance, named by field 0. A
 * refusal naks and sets the connection to close once the reply is flushed.
 */
using System;

namespace DataMaxNet.Commands
{
	/// <summary>
	/// Summary description for CmdLiveConnectSMTPMax.
	/// </summary>
	internal class CmdLiveConnectSMTPMax : NormalCommand 
	{
		protected override UserCommand Clone()
		{
			return new CmdLiveConnectSMTPMax();
		}

		public override void Execute()
		{
			try 
			{
				// When StartSMTPMax returns false, the method returns here, so EndCommand is not
				// called on this path.
				if (!Parent.StartSMTPMax(GetStringNonBlank(0)))
				{
					Parent.DisconnectWhenFlushed = true;
					Nak("Too many copies of SMTPMax running");
					return;
				}
			}
			catch(Exception x)
			{
				Nak(x.Message);
			}
			EndCommand();
		}

	}
}
