/*
 * Returns all global block rules in sequence order, each as a 16-field tagged reply covering the
 * IP octet ranges, the flags and the comment, followed by an Ack.
 */
using System.Data.SqlClient;

//get all rules (global blocks) in the GlobalBlocks table.
//in: AllGlobalBlocks
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAllGlobalBlocks :NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAllGlobalBlocks();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(SqlConnection sql)
		{
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT Sequence, IP1Lo, IP1Hi, IP2Lo, IP2Hi, IP3Lo, IP3Hi, IP4Lo, IP4Hi, Banned, NoOpenRelayCheck, AllowRelay, LocalOnly, KnownIP, NoAuth, Comment FROM GlobalBlocks ORDER BY Sequence");
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				// The count 16 matches the select list; adding a column to the query without
				// raising it leaves the new column out.
				for (int i=0;i<16;i ++)
				{
					fields+=rdr[i];
				}
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
