/*
 * Replies with an Ack and ends the command straight away in Execute, without queueing any database
 * work.
 */
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddVersion :NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAddVersion();
		}

		public override void Execute()
		{
			Ack();
			EndCommand();
		}

		private void Process(SqlConnection sql)
		{
			SqlCommand cmd=new SqlCommand("DELETE FROM GlobalBlocks",sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
