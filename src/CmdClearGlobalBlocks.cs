/*
 * Deletes every row of GlobalBlocks, with no fields read and no filter, then acknowledges and ends
 * the command.
 */
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdClearGlobalBlocks : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdClearGlobalBlocks();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			// Nothing is checked before the delete, so an empty table also gets an Ack.
			SqlCommand cmd = new SqlCommand("DELETE FROM GlobalBlocks", sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
