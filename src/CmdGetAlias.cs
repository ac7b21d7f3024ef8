/*
 * Resolves a user alias within a domain to the alias and the ID of the user who owns it. Execute
 * reads the domain ID and the alias, and Process replies with one '+' line or with NotFound.
 */
using System;

namespace DataMaxNet.Commands
{
	class CmdGetAlias : NormalCommand
	{
		private int _domainID;
		private string _localPart;

		protected override UserCommand Clone()
		{
			return new CmdGetAlias();
		}

		public override void Execute()
		{
			try
			{
				_domainID = GetInt(0);
				_localPart = GetStringNonBlank(1);

				DBPool.QueueWork (new DBPool.DataOperation (Process));
			}
			catch (System.Exception x)
			{
				Nak (x.Message);
				EndCommand ();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			// Both DomainID and Alias must match exactly.
			System.Data.SqlClient.SqlDataReader reader = DBPool.ExecuteSingle(sql, "SELECT Alias, UserID FROM UserAlias WHERE DomainID={0} AND Alias={1}", _domainID, _localPart);

			if (reader.Read())
			{
				FieldBuilder builder = new FieldBuilder ('+');
				// Two fields are sent, Alias and then UserID, and no Ack follows the line.
				for (int i = 0; i < 2; i++)
				{
					builder += reader[i];
				}
				TagReply(builder);
			}
			else
			{
				Nak(Error.NotFound);
			}
			reader.Close();

			EndCommand();
		}
	}
}
