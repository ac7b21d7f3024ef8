/*
 * Adds a forwarding address for a user. Execute checks the user ID and a non-blank address into an
 * InsertBuilder and queues Process. Process inserts the Forwards row, reports a duplicate as an
 * integrity error and any other SQL error as an internal one, then ends the command.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddForward : NormalCommand
	{
		InsertBuilder _insert;

		protected override UserCommand Clone()
		{
			return new CmdAddForward();
		}

		public override void Execute()
		{
			try
			{
				_insert = new InsertBuilder();
				int i = 0;
				_insert.AddInt("UserID", Fields[i++]);
				_insert.AddStringNonBlank("EmailAddr", Fields[i++]);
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
			SqlCommand cmd = new SqlCommand("INSERT INTO Forwards " + _insert.Names + " VALUES " + _insert.Values, sql);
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
