/*
 * Looks up the connections of one service on the host named in field 0 and stores them in
 * Parent.ReportHost. It then replies with the user count and starts reporting those connections to
 * Parent.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal abstract class CmdConnectBase : NormalCommand
	{
		private ServiceType _serviceType;
		public CmdConnectBase(ServiceType t)
		{
			_serviceType = t;
		}

		public override void Execute()
		{
			try
			{
				string host = GetStringNonBlank(0);
				Parent.ReportHost = DataMax.GetServiceConnections(_serviceType, host);
				// An unknown host leaves ReportHost null and sends NotFound. EndCommand sits after
				// the try, so it runs on every path.
				if(Parent.ReportHost == null)
				{
					Nak(Error.NotFound);
				}
				else
				{
					FieldBuilder fb = new FieldBuilder('+');
					fb += Parent.ReportHost.UsersConnected;
					TagReply(fb);
					Parent.ReportHost.ReportConnections(Parent);
					Ack();
				}
			}
			catch(Exception x)
			{
				Nak(x.Message);
			}
			EndCommand();
		}
	}
}
