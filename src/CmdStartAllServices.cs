/*
 * Starts each Windows service in CmdGetLocalServices.ServiceList whose status is Stopped. An
 * exception for one service is swallowed so the rest are still tried, and the command always acks.
 */
using System;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Configuration.Install;

namespace DataMaxNet.Commands {
	internal class CmdStartAllServices : NormalCommand {
		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdStartAllServices();
		}

		public override void Execute() {
			foreach (string s in CmdGetLocalServices.ServiceList) {
				try {
					ServiceController sc = new ServiceController(s);
					if (sc.Status == ServiceControllerStatus.Stopped) {
						sc.Start();
					}
				} catch (Exception) { }
			}
			Ack();
			EndCommand();
		}
		#endregion
	}
}
