/*
 * Returns the block rules for one mail server IP from Blocks, in sequence order, with the same 16
 * fields per reply as the global list and a final Ack.
 */
using System;
using System.Data.SqlClient;

//get IP blocks for a mail server from the Blocks table.
//in: AllIPBlocks + IPInt
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAllIPBlocks : NormalCommand
	{
		private int _IP;

		protected override UserCommand Clone()
		{
			return new CmdAllIPBlocks();
		}

		public override void Execute()
		{
			try
			{
				// The IP argument is parsed with GetIP; a bad value is reported as a Nak and
				// nothing is queued.
				_IP=GetIP(0);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch (Exception e)
			{
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql)
		{
			// The select list matches the global block query column for column, with a filter on
			// the server IP added.
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT Sequence, IP1Lo, IP1Hi, IP2Lo, IP2Hi, IP3Lo, IP3Hi, IP4Lo, IP4Hi, Banned, NoOpenRelayCheck, AllowRelay, LocalOnly, KnownIP, NoAuth, Comment FROM Blocks WHERE IP={0} ORDER BY Sequence",_IP);
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				for (int i=0;i<16;i ++)
				{
					fields+=rdr[i];
				}
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
