/*
 * Adds a global address-range rule to GlobalBlocks. Execute reads sixteen fields into an
 * InsertBuilder, and Process inserts them, mapping a duplicate key to an integrity Nak and other
 * SQL errors to an internal one.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddGlobalBlock : NormalCommand
	{
		InsertBuilder _insert;

		protected override UserCommand Clone()
		{
			return new CmdAddGlobalBlock();
		}

		public override void Execute()
		{
			try
			{
				_insert = new InsertBuilder();
				int i = 0;
				// The field order is fixed: a sequence, four low/high int pairs for IP1 to IP4,
				// six bit flags, then a comment. If the request is one field short, Fields[i++]
				// throws and the catch turns it into a Nak with the exception message.
				_insert.AddInt("Sequence", Fields[i++]);
				_insert.AddInt("IP1Lo", Fields[i++]);
				_insert.AddInt("IP1Hi", Fields[i++]);
				_insert.AddInt("IP2Lo", Fields[i++]);
				_insert.AddInt("IP2Hi", Fields[i++]);
				_insert.AddInt("IP3Lo", Fields[i++]);
				_insert.AddInt("IP3Hi", Fields[i++]);
				_insert.AddInt("IP4Lo", Fields[i++]);
				_insert.AddInt("IP4Hi", Fields[i++]);
				_insert.AddBit("Banned", Fields[i++]);
				_insert.AddBit("NoOpenRelayCheck", Fields[i++]);
				_insert.AddBit("AllowRelay", Fields[i++]);
				_insert.AddBit("LocalOnly", Fields[i++]);
				_insert.AddBit("KnownIP", Fields[i++]);
				_insert.AddBit("NoAuth", Fields[i++]);
				_insert.AddString("Comment", Fields[i++]);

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
			SqlCommand cmd = new SqlCommand("INSERT INTO GlobalBlocks " + _insert.Names + " VALUES " + _insert.Values, sql);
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
