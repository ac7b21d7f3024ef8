/*
 * Toggles one service from CmdGetLocalServices.ServiceList, chosen by index: Running is stopped,
 * Stopped is started, and pending states are left alone. An index at or past the end acks without
 * doing anything. Only a bad index field naks, because service controller errors are swallowed.
 */
using System;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Configuration.Install;

namespace DataMaxNet.Commands {
	internal class CmdToggleLocalService : NormalCommand {
		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdToggleLocalService();
		}

		public override void Execute() {
			try {
				int index = GetInt(0);

				if (index < CmdGetLocalServices.ServiceList.Length) {
					try {
						ServiceController sc = new ServiceController(CmdGetLocalServices.ServiceList[index]);
						if (sc.Status == ServiceControllerStatus.Running) {
							sc.Stop();
						} else if (sc.Status == ServiceControllerStatus.Stopped) {
							sc.Start();
						}
					} catch (Exception) { }
				}
				Ack();
			} catch (Exception e) {
				Nak(e.Message);
			}
			EndCommand();
		}
		#endregion
	}
}
