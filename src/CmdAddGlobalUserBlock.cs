/*
 * Adds one non-blank Email entry to GlobalUserBlocks. Execute checks the field and queues Process,
 * which inserts the row. A duplicate gets an integrity Nak, any other SQL error gets an internal
 * one, and the command is then ended.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddGlobalUserBlock : NormalCommand
	{
		InsertBuilder _insert;

		protected override UserCommand Clone()
		{
			return new CmdAddGlobalUserBlock();
		}

		public override void Execute()
		{
			try
			{
				_insert = new InsertBuilder();
				_insert.AddStringNonBlank("Email", Fields[0]);

				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception e)
			{
				Nak(e.Message);
				EndCommand();
			}
		}

		void Process(SqlConnection sql)
		{
			SqlCommand cmd = new SqlCommand("INSERT INTO GlobalUserBlocks " + _insert.Names + " VALUES " + _insert.Values, sql);
			try
			{
				cmd.ExecuteNonQuery();
				Ack();
			}
			catch(SqlException se)
			{
				if(se.Number == (int)SqlError.DuplicateKeyRow)
				{
					Nak(Error.Integrity);
				}
				else
					Nak(Error.InternalSystem);
			}
			EndCommand();
		}
	}
}
