/*
 * Updates LowWaterMark, HighWaterMark and StepRate of the ServicePorts rows that match an IP, a
 * service type and a port. Execute parses those three keys and builds the SET list from fields 3
 * to 5, then queues Process, which runs the UPDATE and acks.
 */
using System;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Text;
using System.Configuration.Install;
using System.Net.Sockets;

namespace DataMaxNet.Commands {
	internal class CmdSetServicePort : NormalCommand {
		private UpdateBuilder _update;
		private int _IP, _serviceType, _port;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdSetServicePort();
		}

		public override void Execute() {
			try {
				_IP = GetIP(0);
				_serviceType = GetInt(1);
				_port = GetInt(2);

				_update = new UpdateBuilder();

				// Fields is indexed directly, so a request with fewer than six fields throws here,
				// and the catch turns that into a Nak.
				int f = 3;
				_update.AddInt("LowWaterMark", Fields[f++]);
				_update.AddInt("HighWaterMark", Fields[f++]);
				_update.AddInt("StepRate", Fields[f++]);

				DBPool.QueueWork(new DBPool.DataOperation(this.Process));
			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql) {
			StringBuilder b = new StringBuilder(80);
			// The {0} placeholder takes _update's string conversion as the SET list.
			b.AppendFormat("UPDATE ServicePorts SET {0} WHERE IP={1} AND ServiceType={2} AND Port={3}", _update, _IP, _serviceType, _port);
			SqlCommand cmd = new SqlCommand(b.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
		#endregion

	}
}
