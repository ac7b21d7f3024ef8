/*
 * Reports the state of five local Windows services, one '+' line each with a display name and a
 * status code, followed by Ack. All of the work runs in Execute, with no database access.
 */
using System;
using System.ServiceProcess;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdGetLocalServices : NormalCommand
	{
		public static string[] ServiceList = new string[] {
			"SMTPMax5", "POPMax5", "IMAPMax5", "QueueMax5", "Housekeeping" };

		protected override UserCommand Clone()
		{
			return new CmdGetLocalServices();
		}

		/// <summary>
		/// Stopped maps to 0, Paused to 1, Running to 2 and StartPending to 3. Any other state,
		/// such as StopPending, gets -1 and produces no line.
		/// </summary>
		private void ReportService(string name, string displayName)
		{
			// Any exception, for example from querying a service that is not installed, is
			// swallowed. That service is then simply left out of the reply.
			try
			{
				ServiceController controller = new ServiceController (name);
				int status;
				if (controller.Status == ServiceControllerStatus.Stopped)
				{
					status = 0;
				}
				else if (controller.Status == ServiceControllerStatus.Paused)
				{
					status = 1;
				}
				else if (controller.Status == ServiceControllerStatus.Running)
				{
					status = 2;
				}
				else if (controller.Status == ServiceControllerStatus.StartPending)
				{
					status = 3;
				}
				else
				{
					status = -1;
				}

				if (status >= 0)
				{
					FieldBuilder builder = new FieldBuilder ('+');
					builder += displayName;
					builder += status;
					TagReply (builder);
				}
			}
			catch (System.Exception)
			{
			}
		}

		public override void Execute()
		{
			ReportService ("SMTPMax5", "SMTPMax");
			ReportService ("POPMax5", "POPMax");
			ReportService ("IMAPMax5", "IMAPMax");
			ReportService ("QueueMax5", "QueueMax");
			ReportService ("Housekeeping", "Housekeeping");
			// The Ack ends the list however many services were reported, including none.
			Ack ();

			EndCommand ();
		}
	}
}
