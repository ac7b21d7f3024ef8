/*
 * Adds a trimmed, non-blank address to OpenRelayList with its second value set to 1. Any SQL error
 * is reported as an internal error.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddOrb : NormalCommand
	{
		string _address;

		protected override UserCommand Clone()
		{
			return new CmdAddOrb();
		}

		public override void Execute()
		{
			try
			{
				_address = GetStringNonBlank(0);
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
			// The insert names no columns, so its two values must match the table's column order.
			SqlCommand cmd = new SqlCommand("INSERT INTO OpenRelayList VALUES(@address, 1)", sql);
			cmd.Parameters.AddWithValue("@address", _address);
			try
			{
				cmd.ExecuteNonQuery();
				Ack();
			}
			catch (SqlException)
			{
				Nak(Error.InternalSystem);
			}
			EndCommand();
		}
	}
}
