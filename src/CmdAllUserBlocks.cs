/*
 * Replies with one '+' record holding the Email of each UserBlocks row for the IP in field 0, then
 * acknowledges and ends.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdAllUserBlocks : NormalCommand
	{
		private int _IP;

		protected override UserCommand Clone()
		{
			return new CmdAllUserBlocks();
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
				// A field that GetIP rejects sends the exception text as the Nak and ends without
				// queuing any database work.
				Nak(x.Message);
				EndCommand();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			System.Data.SqlClient.SqlDataReader reader = DBPool.Execute(sql, "SELECT Email FROM UserBlocks where IP={0}", _IP);
			while(reader.Read())
			{
				FieldBuilder fb = new FieldBuilder('+');
				fb += reader.GetString(0);
				TagReply(fb);
			}
			reader.Close();

			Ack();
			EndCommand();
		}
	}
}
