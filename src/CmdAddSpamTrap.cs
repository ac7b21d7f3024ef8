using System;
using System.Data.SqlClient;

//add a spam trap address to the SpamTrap table.
//in: AddSpamTrap + address
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAddSpamTrap : NormalCommand
	{
		private InsertBuilder _insert;

		/// <summary>
		/// Each command is cloned per request, so the _insert field belongs to one request and is
		/// built in Execute before Process reads it.
		/// </summary>
		protected override UserCommand Clone()
		{
			return new CmdAddSpamTrap();
		}

		public override void Execute()
		{
			try
			{
				_insert=new InsertBuilder();
				_insert.AddStringNonBlank("Address",Fields[0]);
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
			SqlCommand cmd=new SqlCommand("INSERT INTO SpamTrap "+_insert.Names+" VALUES "+_insert.Values,sql);
			try
			{
				cmd.ExecuteNonQuery();
				Ack();
			}
			catch (SqlException e)
			{
				// A duplicate key on a unique index is an address already trapped, reported as
				// an integrity error.
				if (e.Number==(int)SqlError.DuplicateKeyRow)
					Nak(Error.Integrity);
				else
					Nak(Error.InternalSystem);
			}
			
			EndCommand();
		}
	}
}
