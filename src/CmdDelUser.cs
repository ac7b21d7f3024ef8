/*
 * Deletes the user whose ID is in field 0. If the method in field 1 is nonzero, it first queues
 * the user's mailbox for housekeeping.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelUser : NormalCommand
	{
		private int _userID;
		private int _method;

		protected override UserCommand Clone()
		{
			return new CmdDelUser();
		}

		public override void Execute()
		{
			try
			{
				_userID = GetInt(0);
				_method = GetInt(1);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception x)
			{
				Nak(x.Message);
				EndCommand();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			if(_method != 0)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder(80);
				// The insert joins Users to Domains, so it must come before the user row is
				// deleted or it would find nothing.
				sb.AppendFormat("INSERT INTO HouseKeeping SELECT Domains.Dir, Users.UserName, {0} FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID WHERE Users.ID={1}", _method, _userID);
				SqlCommand cmd = new SqlCommand(sb.ToString(), sql);
				cmd.ExecuteNonQuery();
			}
			// One batch deletes the user and resets any domain MonitorID or CatchAll that pointed
			// at it. For example, deleting user 42 sets CatchAll=0 on a domain whose CatchAll was
			// 42.
			DBPool.ExecuteNonQuery(sql, "DELETE FROM USERS WHERE ID={0} "
				+ "UPDATE Domains SET MonitorID=0 WHERE MonitorID={0} "
				+ "UPDATE Domains SET CatchAll=0 WHERE CatchAll={0}", _userID);
			Ack();
			EndCommand();
		}
	}
}
