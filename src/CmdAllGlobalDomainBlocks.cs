/*
 * Sends each Ban value from GlobalDomainBlocks as its own tagged reply, then an Ack.
 */
using System.Data.SqlClient;

//get the global domain blocks from the GlobalDomainBlocks table.
//in: AllGlobalDomainBlocks
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAllGlobalDomainBlocks :NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAllGlobalDomainBlocks();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(SqlConnection sql)
		{
            SqlDataReader rdr = DBPool.Execute(sql, "SELECT Ban FROM GlobalDomainBlocks");
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				// GetString needs a non-null string; a null Ban throws instead of producing an
				// empty field.
				fields+=rdr.GetString(0);
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
