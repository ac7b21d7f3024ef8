/*
 * Deletes the ServicePorts row that matches the IP, service type and port in fields 0 to 2, then
 * acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelServicePort : NormalCommand
	{
		private int _IP;
		private int _serviceType;
		private int _port;

		protected override UserCommand Clone()
		{
			return new CmdDelServicePort();
		}

		public override void Execute()
		{
			try
			{
				_IP = GetIP(0);
				_serviceType = GetInt(1);
				_port = GetInt(2);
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
			// All three values must match. The service type is taken as a plain integer and is not
			// checked against any ServiceType value.
			DBPool.ExecuteNonQuery(sql, "DELETE FROM ServicePorts WHERE IP={0} AND ServiceType={1} AND Port={2}", _IP, _serviceType, _port);
			Ack();
			EndCommand();
		}
	}
}
