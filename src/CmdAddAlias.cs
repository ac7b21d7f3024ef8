/*
 * Adds a mail alias for an existing user. Execute reads the user ID and a name@domain address,
 * splits the address, and queues Process on DBPool. Process resolves the domain to an ID through
 * Domains, or else through DomainAlias. It refuses the alias with an integrity Nak if the name is
 * already an alias or a real user name in that domain. Otherwise it inserts the UserAlias row and
 * acks, and each shown outcome is followed by EndCommand.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddAlias : NormalCommand
	{
		/// <summary>
		/// These fields carry the parsed request from Execute to Process.
		/// </summary>
		int _userID;
		string _name;
		string _domain;

		protected override UserCommand Clone()
		{
			return new CmdAddAlias();
		}

		public override void Execute()
		{
			try
			{
				_userID = GetInt(0);
				string addr = GetStringNonBlank(1);
				string[] s = addr.Split('@');
				if(s.Length != 2)
				{
					Nak("Illegal e-mail address");
					EndCommand();
					return;
				}
				_name = s[0];
				_domain = s[1];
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
			SqlCommand cmd = new SqlCommand("SELECT ID FROM Domains WHERE DomainName=@domain", sql);
			cmd.Parameters.AddWithValue("@domain", _domain);
			SqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
			// This stays 0 when no row matches, and 0 is the not-found marker tested below.
			int domainID = 0;
			if(reader.Read())
				domainID = reader.GetInt32(0);
			reader.Close();
			// If the name is not a real domain, alias domains are tried, so an address at an alias
			// domain attaches to the real domain's ID.
			if(domainID == 0)
			{
				cmd = new SqlCommand("SELECT DomainID FROM DomainAlias WHERE AliasName=@domain", sql);
				cmd.Parameters.AddWithValue("@domain", _domain);
				reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
				if(reader.Read())
					domainID = reader.GetInt32(0);
				reader.Close();
			}
			if(domainID == 0)
			{
				Nak(Error.NotFound);
				EndCommand();
				return;
			}
			// An existing alias with this name in the domain blocks the insert.
			cmd = new SqlCommand("SELECT UserID FROM UserAlias WHERE Alias=@name AND DomainID=" + domainID, sql);
			cmd.Parameters.AddWithValue("@name", _name);
			reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
			if(reader.Read())
			{
				reader.Close();
				Nak(Error.Integrity);
				EndCommand();
				return;
			}
			reader.Close();
			// A real mailbox with the same name also blocks it, so an alias cannot take a user's
			// name.
			cmd = new SqlCommand("SELECT ID FROM Users WHERE UserName=@name AND DomainID=" + domainID, sql);
			cmd.Parameters.AddWithValue("@name", _name);
			reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
			if(reader.Read())
			{
				reader.Close();
				Nak(Error.Integrity);
				EndCommand();
				return;
			}
			reader.Close();

			cmd = new SqlCommand("INSERT INTO UserAlias VALUES (" + _userID + ",@name," + domainID + ")", sql);
			cmd.Parameters.AddWithValue("@name", _name);
			try
			{
				cmd.ExecuteNonQuery();
				Ack();
			}
			catch(SqlException se)
			{
				// A duplicate key at insert time is reported like the explicit checks above, and
				// any other SQL error is reported as an internal error.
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
