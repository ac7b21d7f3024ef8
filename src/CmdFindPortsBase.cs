/*
 * Lists every service port bound to one IP for the service type that a subclass constructor fixes.
 * Execute parses the IP and queues Process. Process writes one '+' line per row and then closes
 * the list with Ack.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	abstract class CmdFindPortsBase : NormalCommand
	{
		/// <summary>
		/// Set once, in the constructor. The subclasses pass 1, 2 or 3.
		/// </summary>
		protected int _serviceType;
		private int _IP;

		public CmdFindPortsBase (int serviceType)
		{
			_serviceType = serviceType;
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
				Nak(x.Message);
				EndCommand();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			System.Data.SqlClient.SqlDataReader reader = DBPool.Execute(sql, "SELECT Port, DefaultDomainID, DisplayDomain, LowWaterMark, HighWaterMark, StepRate FROM ServicePortQuery WHERE IP={0} AND ServiceType={1}", _IP, _serviceType);

			// When no rows match, the whole reply is just the Ack.
			while (reader.Read ())
			{
				FieldBuilder builder = new FieldBuilder('+');
				// The six iterations match the six selected columns, Port through StepRate.
				for (int i = 0; i < 6; i++)
				{
					builder += reader[i];
				}
				TagReply(builder);
			}

			reader.Close ();
			Ack ();

			EndCommand();
		}
	}
}
