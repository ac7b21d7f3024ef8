/*
 * Fetches one ServicePorts row matched on IP, service type and port. Execute parses the three
 * arguments and queues Process. Process replies '+' and then Ack, or NotFound alone.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdGetServicePort : NormalCommand
	{
		private int _IP;
		private int _serviceType;
		private int _port;

		protected override UserCommand Clone()
		{
			return new CmdGetServicePort();
		}

		public override void Execute()
		{
			try
			{
				_IP = GetIP (0);
				_serviceType = GetInt (1);
				_port = GetInt (2);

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
			// All three keys must match, so the same port under a different service type is a
			// different row.
			SqlDataReader reader = DBPool.ExecuteSingle (sql,
				"SELECT IP, ServiceType, Port, LowWaterMark, HighWaterMark, StepRate "
				+ "FROM ServicePorts WHERE IP={0} AND ServiceType={1} AND Port={2}", _IP, _serviceType, _port);

			if (reader.Read ())
			{
				FieldBuilder builder = new FieldBuilder ('+');
				// The IP goes through AddIP, and the remaining five columns, ServiceType through
				// StepRate, are copied as they are.
				builder.AddIP (reader[0]);
				for (int i = 1; i < 6; i++)
				{
					builder += reader[i];
				}
				TagReply (builder);
				Ack ();
			}
			else
			{
				Nak (Error.NotFound);
			}

			reader.Close ();


			EndCommand ();
		}
	}
}
