using System.Data.SqlClient;

//get spam trap addresses from the SpamTrap table.
//in: AllSpamTraps
//out: Ack/Nak + address
//address is the email address we want to trap as spam

namespace DataMaxNet.Commands
{
	internal class CmdAllSpamTraps :NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAllSpamTraps();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(SqlConnection sql)
		{
			// One tagged reply per trapped address, then a single Ack; an empty table gives only
			// the Ack.
			SqlCommand cmd=new SqlCommand("SELECT Address FROM SpamTrap",sql);
			SqlDataReader rdr=cmd.ExecuteReader();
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
