using System;
using System.Data.SqlClient;

//get domain blocks for a mail server from the DomainBlocks table.
//in: AllDomainBlocks + IPInt
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAllDomainBlocks : NormalCommand
	{
		private int _IP;

		protected override UserCommand Clone()
		{
			return new CmdAllDomainBlocks();
		}

		public override void Execute()
		{
			try
			{
				// The IP is taken in its integer form to match the IP column of DomainBlocks.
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
			// One tagged reply per ban entry for that server IP, then Ack; no rows gives a bare
			// Ack.
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT Ban FROM DomainBlocks WHERE IP={0}",_IP);
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				fields+=rdr[0];
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
