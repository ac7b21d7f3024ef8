/*
 * Lists the live service connections held by DataMax, not rows from the database, so the work is
 * done in Execute.
 */
namespace DataMaxNet.Commands
{
    internal class CmdAllServices : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAllServices();
		}

		public override void Execute()
		{
			FieldBuilder fields;
			foreach (UserConnection conn in DataMax.GetServiceConnections())
			{
				fields=new FieldBuilder('+');
				// The service type is sent as its integer value, followed by the host name.
				fields+=(int)conn.SVCType;
				fields+=conn._hostName;
				TagReply(fields);
			}
			
			Ack();
			EndCommand();
		}
	}
}
