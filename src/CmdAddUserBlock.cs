using System;
using System.Data.SqlClient;

//add a user block to the UserBlock table.
//in: AddUserBlock + IP + Email
//out: Ack + Nak
namespace DataMaxNet.Commands
{
	internal class CmdAddUserBlock : NormalCommand
	{
		private InsertBuilder _insert;

		protected override UserCommand Clone()
		{
			return new CmdAddUserBlock();
		}

		public override void Execute()
		{
			try
			{
				_insert=new InsertBuilder();
				int f=0;
				// The IP field is parsed by AddIP; a bad address throws and is Naked before any
				// database work.
				_insert.AddIP("IP",Fields[f++]);
				_insert.AddStringNonBlank("Email",Fields[f++]);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch (Exception e)
			{
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql)
		{
            SqlCommand cmd = new SqlCommand("INSERT INTO UserBlocks " + _insert.Names + " VALUES " + _insert.Values, sql);
			try
			{
				cmd.ExecuteNonQuery();
				Ack();
			}
			catch (SqlException e)
			{
				// A duplicate on a unique index and a foreign key conflict are both reported as
				// integrity errors.
				if (e.Number==(int)SqlError.DuplicateKeyRow || e.Number==(int)SqlError.ForeignKeyConflict) //unique, or foriegn key constraint
					Nak(Error.Integrity);
				else
					Nak(Error.InternalSystem);
			}
			
			EndCommand();
		}
	}
}
