/*
 * Fetches a full user record by domain name and user name. Execute reads both names and queues
 * Process. Process replies with one '+' line of 28 columns or with NotFound, then ends the
 * command.
 */
using System;

namespace DataMaxNet.Commands
{
	class CmdFindUser : NormalCommand
	{
		private string _domainName;
		private string _localPart;

		protected override UserCommand Clone()
		{
			return new CmdFindUser();
		}

		public override void Execute()
		{
			try
			{
				_domainName = GetStringNonBlank(0);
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
			// The placeholders run in the reverse order of the arguments: {0} is the local part
			// (UserName) and {1} is the domain name, matching the WHERE clause.
			System.Data.SqlClient.SqlDataReader reader = DBPool.ExecuteSingle(sql, "SELECT Users.ID, UserName, FirstName, LastName, Type, DiskLimit, RemoteAdminFlag,DiscardMailFlag, ForwardMailFlag, OverrideAuthFlag, OverrideSendLimit,Users.SendLimitMessages, Users.SendLimitBytes, Users.HousekeepingType, Users.HousekeepingThresh,LastIP, LastConnectTime, LastSend, MessagesSent, BytesSent, SystemAdmin,Users.MessageByteLimit, EnableAutoRespond, RespondName, RespondAddress,RespondSubject, RespondBody, Users.UseInternalScan FROM Domains INNER JOIN Users ON Domains.ID = Users.DomainID WHERE (Users.UserName = {0}) AND (Domains.DomainName = {1})", _localPart, _domainName);

			if (reader.Read ())
			{
				FieldBuilder builder = new FieldBuilder('+');

				int i;
				// Columns 0 to 14 are copied as they are. Column 15 is LastIP and goes through
				// AddIP. The remaining columns, LastConnectTime through UseInternalScan, are
				// copied as they are.
				for (i = 0; i < 15; i++)
				{
					builder += reader[i];
				}
				// i is 15 at this point, and the post-increment leaves it at 16 for the loop that
				// follows.
				builder.AddIP(reader[i++]);
				for (; i < reader.FieldCount; i++)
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
