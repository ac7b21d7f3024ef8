/*
 * Sends each Email from GlobalUserBlocks as a separate tagged reply, then an Ack.
 */
using System.Data.SqlClient;

//get the global user blocks from the GlobalUserBlocks table.
//in: AllGlobalUserBlocks
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAllGlobalUserBlocks :NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAllGlobalUserBlocks();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(SqlConnection sql)
		{
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT Email FROM GlobalUserBlocks");
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				// GetString requires a non-null string, so a null Email throws rather than being
				// sent as empty.
				fields+=rdr.GetString(0);
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
