/*
 * Stops each Windows service in CmdGetLocalServices.ServiceList that reports CanStop. An exception
 * for one service is swallowed so the others are still tried, and the command always acks.
 */
using System;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Configuration.Install;

namespace DataMaxNet.Commands {
	internal class CmdStopAllServices : NormalCommand {
		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdStopAllServices();
		}

		public override void Execute() {
			foreach (string s in CmdGetLocalServices.ServiceList) {
				try {
					ServiceController sc = new ServiceController(s);

					if (sc.CanStop) {
						sc.Stop();
					}
				} catch (Exception) { }
			}
			Ack();
			EndCommand();
		}
		#endregion
	}
}
