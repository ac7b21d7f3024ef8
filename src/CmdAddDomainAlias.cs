/*
 * Adds an alternative name for an existing domain, and it is allowed before login because it
 * derives from QuickCommand. Execute builds the DomainAlias insert from the domain ID and the
 * alias name, then queues Process. Process runs one batch of two SELECTs and inserts the alias
 * only when the name is neither an existing alias nor an existing domain name.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddDomainAlias : QuickCommand
	{
		string _command;
		string _aliasName;

		protected override UserCommand Clone()
		{
			return new CmdAddDomainAlias();
		}

		public override void Execute()
		{
			InsertBuilder ib = new InsertBuilder();
			try
			{
				ib.AddInt("DomainID", GetInt(0));
				ib.AddStringNonBlank("AliasName", Fields[1]);
				_aliasName = Fields[1];
				_command = "INSERT INTO DomainAlias " + ib.Names + " VALUES " + ib.Values + " ";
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
			try
			{
				SqlCommand check = new SqlCommand("SELECT DomainID from DomainAlias WHERE AliasName=@alias"
					+ " SELECT ID from Domains WHERE DomainName=@alias", sql);
				check.Parameters.AddWithValue("@alias", _aliasName);
				// The batch returns two result sets, the alias table first and then the domain
				// table, and a row in either one means the name is taken.
				SqlDataReader r = check.ExecuteReader();
				bool aliasExists = false;
				if(r.Read())
					aliasExists = true;
				if(r.NextResult())
				{
					// Alias is a valid domain name
					if(r.Read())
						aliasExists = true;
				}
				r.Close();
				if(aliasExists)
				{
					Nak(Error.Integrity);
				}
				else
				{
					check = new SqlCommand(_command, sql);
					check.ExecuteNonQuery();
					Ack();
				}
			}
			catch(SqlException)
			{
				Nak(Error.InternalSystem);
			}

			EndCommand();
		}
	}
}
