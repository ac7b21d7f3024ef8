/*
 * Deletes every SystemRule row and acknowledges. This statement names only SystemRule, not
 * SystemRuleTest or SystemRuleAction.
 */
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdClearSystemRules : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdClearSystemRules();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			SqlCommand cmd = new SqlCommand("DELETE FROM SystemRule", sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
