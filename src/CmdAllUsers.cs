/*
 * Sends one '+' reply record per user in the domain given by field 0, holding all 28 selected
 * columns in query order, then acknowledges and ends.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdAllUsers : NormalCommand
	{
		private int _domainID;

		protected override UserCommand Clone()
		{
			return new CmdAllUsers();
		}

		public override void Execute()
		{
			try
			{
				_domainID = GetInt(0);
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
			SqlDataReader reader = DBPool.Execute(sql, "SELECT ID, UserName, FirstName, LastName, Type, DiskLimit, RemoteAdminFlag,"
				+ "DiscardMailFlag, ForwardMailFlag, OverrideAuthFlag, OverrideSendLimit,"
				+ "SendLimitMessages, SendLimitBytes, HousekeepingType, HousekeepingThresh,"
				+ "LastIP, LastConnectTime, LastSend, MessagesSent, BytesSent, SystemAdmin,"
				+ "MessageByteLimit, EnableAutoRespond, RespondName, RespondAddress,"
				+ "RespondSubject, RespondBody, UseInternalScan from Users where DomainID={0}", _domainID);
			while(reader.Read())
			{
				FieldBuilder fb = new FieldBuilder('+');
				int i;
				// Columns 0 to 14 go in as raw values, column 15 (LastIP) goes through AddIP, and
				// the rest follow raw. Inserting a column before LastIP in the query would
				// therefore put the IP in the wrong slot.
				for(i = 0; i < 15; i++)
					fb += reader[i];
				fb.AddIP(reader[i++]);
				for(; i < reader.FieldCount; i++)
					fb += reader[i];

				TagReply(fb);
			} 
			reader.Close();

			Ack();
			EndCommand();
		}
	}
}
