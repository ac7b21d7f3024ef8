/*
 * Deletes the Blocks rows for the IP in field 0 and acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdClearIPBlocks : NormalCommand
	{
		private int _IP;

		protected override UserCommand Clone()
		{
			return new CmdClearIPBlocks();
		}

		public override void Execute()
		{
			try
			{
				_IP = GetIP(0);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception x)
			{
				Nak(x.Message);
				EndCommand();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			// The IP is the integer that GetIP produced, written into the statement in decimal, so
			// it is compared against Blocks.IP as a number.
			SqlCommand cmd = new SqlCommand("DELETE FROM Blocks WHERE IP=" + _IP.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
