/*
 * Base for commands that delete every row of one table for the user ID in field 0. Each subclass
 * fixes the table through the constructor.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal abstract class CmdClearUserTable : NormalCommand
	{
		private int _userID;
		private string _tableName;

		public CmdClearUserTable(string table)
		{
			_tableName = table;
		}

		public override void Execute()
		{
			try
			{
				_userID = int.Parse(Fields[0]);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception)
			{
				Nak("Invalid/missing user ID");
				EndCommand();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			// The table name is joined into the statement as given, so it must be a table with a
			// UserID column.
			SqlCommand cmd = new SqlCommand("DELETE FROM " + _tableName + " WHERE UserID=" + _userID.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
