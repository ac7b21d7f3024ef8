/*
 * Adds a service port entry. Execute reads an IP, a service type, a port, low and high water marks
 * and a step rate, in that fixed order, into an InsertBuilder. Process inserts the ServicePorts
 * row. A duplicate key gives an integrity Nak, any other SQL error an internal one, and the
 * command is ended either way.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddServicePort : NormalCommand
	{
		InsertBuilder _insert;

		protected override UserCommand Clone()
		{
			return new CmdAddServicePort();
		}

		public override void Execute()
		{
			try
			{
				_insert = new InsertBuilder();
				int i = 0;
				_insert.AddIP("IP", Fields[i++]);
				_insert.AddInt("ServiceType", Fields[i++]);
				_insert.AddInt("Port", Fields[i++]);
				_insert.AddInt("LowWaterMark", Fields[i++]);
				_insert.AddInt("HighWaterMark", Fields[i++]);
				_insert.AddInt("StepRate", Fields[i++]);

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
			SqlCommand cmd = new SqlCommand("INSERT INTO ServicePorts " + _insert.Names + " VALUES " + _insert.Values, sql);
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
