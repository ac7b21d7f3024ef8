using System;
using System.Data.SqlClient;

//gets all the service port records in the ServicePorts table with the given ip.
//in: AllServicePort + IPINT
//out: IP + ServiceType + Port + LowWaterMark + HighWaterMark + StepRate
namespace DataMaxNet.Commands
{
	internal class CmdAllServicePort : NormalCommand
	{
		private int _IP;

		protected override UserCommand Clone()
		{
			return new CmdAllServicePort();
		}

		public override void Execute()
		{
			try
			{
				_IP=GetIP(0);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch (Exception e)
			{
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql)
		{
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT IP, ServiceType, Port, LowWaterMark, HighWaterMark, StepRate FROM ServicePorts WHERE IP={0}",_IP);
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				// The IP is sent through AddIP and the other five columns as read.
				fields.AddIP(rdr[0]);
				for (int i=1;i<6;i++)
				{
					fields+=rdr[i];
				}
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
