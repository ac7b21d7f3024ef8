/*
 * Sends each RelayAddress from OpenRelayList as its own tagged reply, followed by an Ack.
 */
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAllORBS :NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAllORBS();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(SqlConnection sql)
		{
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT RelayAddress FROM OpenRelayList");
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
