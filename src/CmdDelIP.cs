/*
 * Deletes the Connections rows for the IP in field 0 and acknowledges. The row count is not
 * checked, so an IP with no row still gets an Ack.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelIP : NormalCommand
	{
		private int _IP;

		protected override UserCommand Clone()
		{
			return new CmdDelIP();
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
			SqlCommand cmd = new SqlCommand("DELETE FROM Connections WHERE IP=" + _IP.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
