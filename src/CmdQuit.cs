/*
 * Acknowledges, then asks the connection to disconnect once its output is flushed.
 */
namespace DataMaxNet.Commands
{
	internal class CmdQuit : QuickCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdQuit();
		}

		public override void Execute()
		{
			Parent.DisconnectWhenFlushed = true;
			Ack();
			EndCommand();
		}
	}
}
