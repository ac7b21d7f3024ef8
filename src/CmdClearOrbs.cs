/*
 * Empties OpenRelayList completely. The command takes no fields, and its Ack follows the delete
 * whether or not any rows existed.
 */
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdClearOrbs : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdClearOrbs();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			SqlCommand cmd = new SqlCommand("DELETE FROM OpenRelayList", sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
