/*
 * Acknowledges and ends the command, then forces a collection of generations 0 through 2, so the
 * collection starts only after the command has ended.
 */
using System;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Configuration.Install;

namespace DataMaxNet.Commands {
	internal class CmdGarbageCollect : NormalCommand {
		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdGarbageCollect();
		}

		public override void Execute() {
			Ack();
			EndCommand();

			GC.Collect(2);
		}
		#endregion
	}
}
