/*
 * Ends a user's session by parsing the user ID, a clear-warning flag, a box name and a session ID.
 * It then releases the user's inbox lock and drops the user from Parent at once. Finally, on a
 * pooled connection, it optionally resets the over-limit warning and reports the disconnect.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdClearUser : NormalCommand
	{
		private int _userID;
		private bool _clearWarning;
		private string _boxname;
		private int _sessionID;

		protected override UserCommand Clone()
		{
			return new CmdClearUser();
		}

		public override void Execute()
		{
			try
			{
				_userID = GetInt(0);
				_clearWarning = GetBool(1);
				_boxname = GetString(2);
				_sessionID = GetInt(3);

				// These calls run before the queue, so they take effect even if the later database
				// work fails. A parse error above skips them.
				Parent.UnlockInBox(_userID);
				Parent.DropUser();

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
			if(_clearWarning)
				DBPool.ExecuteNonQuery(sql, "UPDATE USERS SET OverlimitWarningSent=0 WHERE ID={0}", _userID);

			if(Parent.IsReportingConnects)
			{
				// We need to look up some info...
				SqlDataReader reader = DBPool.ExecuteSingle(sql, "SELECT UserName, LastIP, DomainID from Users where ID={0}", _userID);
				// When the user or domain row is missing, the disconnect is still reported, using
				// "???" names and IP 0.
				string userName = "???";
				int lastIP = 0;
				int domainID = 0;
				if(reader.Read())
				{
					userName = reader.GetString(0);
					lastIP = reader.GetInt32(1);
					domainID = reader.GetInt32(2);
				}
				reader.Close();
				reader = DBPool.ExecuteSingle(sql, "SELECT DomainName from Domains where ID={0}", domainID);
				string domainName = "???";
				if(reader.Read())
				{
					domainName = reader.GetString(0);
				}
				reader.Close();
				Parent.ReportDisconnect(userName, domainName, lastIP);
			}

			EndCommand();
		}
	}
}
