/*
 * Adds a row to DomainBlocks from an IP field and a non-blank Ban field. InsertBuilder checks both
 * in Execute before Process runs the insert on the pooled connection.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddDomainBlock : NormalCommand
	{
		InsertBuilder _insert;

		protected override UserCommand Clone()
		{
			return new CmdAddDomainBlock();
		}

		public override void Execute()
		{
			try
			{
				_insert = new InsertBuilder();
				int i = 0;
				_insert.AddIP("IP", Fields[i++]);
				_insert.AddStringNonBlank("Ban", Fields[i++]);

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
			SqlCommand cmd = new SqlCommand("INSERT INTO DomainBlocks " + _insert.Names + " VALUES " + _insert.Values, sql);
			try
			{
				cmd.ExecuteNonQuery();
				Ack();
			}
			catch(SqlException se)
			{
				// A foreign key conflict is reported as an integrity error, the same as a
				// duplicate, rather than as an internal one.
				if(se.Number == (int)SqlError.DuplicateKeyRow || se.Number == (int)SqlError.ForeignKeyConflict)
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
