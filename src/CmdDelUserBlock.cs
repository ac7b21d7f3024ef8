/*
 * Deletes the UserBlocks entry that pairs the IP in field 0 with the e-mail address in field 1,
 * then acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelUserBlock : NormalCommand
	{
		private int _IP;
		private string _user;

		protected override UserCommand Clone()
		{
			return new CmdDelUserBlock();
		}

		public override void Execute()
		{
			try
			{
				_IP = GetIP(0);
				_user = GetStringNonBlank(1);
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
			System.Text.StringBuilder sb = new System.Text.StringBuilder(60 + _user.Length);
			// The IP is written as its integer value and the address through DBPool.SqlQuote. Both
			// must match for the row to be removed.
			sb.AppendFormat("DELETE FROM UserBlocks WHERE IP={0} AND Email={1}", _IP, DBPool.SqlQuote(_user));
			SqlCommand cmd = new SqlCommand(sb.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
