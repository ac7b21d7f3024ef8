/*
 * Takes a registration flag from field 0 and a non-blank registration number from field 1, then
 * calls RegistrationServer.CallHome on a DBPool worker and ends the command.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace DataMaxNet.Commands
{
	internal partial class CmdCallHome : NormalCommand
	{
		private bool _doRegister;
		private string _regNum;

		protected override UserCommand Clone()
		{
			return new CmdCallHome();
		}

		public override void Execute()
		{
			try
			{
				_doRegister = GetBool(0);
				_regNum = GetStringNonBlank(1);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception ex)
			{
				Nak(ex.Message);
				EndCommand();
			}
		}

		/// <summary>
		/// Asks the maker's registration server; its refusal is the reply.
		/// </summary>
		private void Process(SqlConnection sql)
		{
			// The pooled connection goes unused here. CallHome's result is passed straight to Nak.
			Nak(RegistrationServer.CallHome(_regNum, _doRegister));
			EndCommand();
		}
	}
}
