/*
 * Looks up the Connections row for one IP and replies with its IP, default domain ID and display
 * domain. Execute parses the IP with GetIP and queues Process.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdGetIP : NormalCommand
	{
		int _IP;

		protected override UserCommand Clone()
		{
			return new CmdGetIP();
		}

		public override void Execute()
		{
			try
			{
				_IP = GetIP (0);

				DBPool.QueueWork (new DBPool.DataOperation (Process));
			}
			catch (System.Exception x)
			{
				Nak (x.Message);
				EndCommand ();
			}
		}

		private void Process(SqlConnection sql)
		{
			// _IP is an int, so it is written into the query as decimal text.
			SqlDataReader reader = new SqlCommand(
				"SELECT IP, DefaultDomainID, DisplayDomain from Connections where IP=" + _IP.ToString (), sql)
				.ExecuteReader(CommandBehavior.SingleRow);
			if (reader.Read ())
			{
				FieldBuilder builder = new FieldBuilder ('+');
				// The IP goes through AddIP, as LastIP does in CmdFindUser. The other two fields
				// are copied as they are, and Ack follows the line.
				builder.AddIP (reader[0]);
				builder += reader[1];
				builder += reader[2];
				TagReply (builder);
				Ack ();
			}
			else
			{
				Nak(Error.NotFound);
			}

			reader.Close ();

			EndCommand ();
		}
	}
}
