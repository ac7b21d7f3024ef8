/*
 * Registers an IP in Connections along with a default domain ID and a display domain. Process
 * reports every SQL error from the insert as an integrity error, not only duplicates.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddIP : NormalCommand
	{
		InsertBuilder _insert;

		protected override UserCommand Clone()
		{
			return new CmdAddIP();
		}

		public override void Execute()
		{
			try
			{
				_insert = new InsertBuilder();
				int i = 0;
				_insert.AddIP("IP", Fields[i++]);
				_insert.AddInt("DefaultDomainID", Fields[i++]);
				_insert.AddString("DisplayDomain", Fields[i++]);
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
			SqlCommand cmd = new SqlCommand("INSERT INTO Connections " + _insert.Names + " VALUES " + _insert.Values, sql);
			try
			{
				cmd.ExecuteNonQuery();
				Ack();
			}
			catch(SqlException)
			{
				Nak(Error.Integrity);
			}
			EndCommand();
		}
	}
}
