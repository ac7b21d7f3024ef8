/*
 * Turns off UseInternalScan for every user of the domain ID in field 0 and acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDisableUserVirusCheck : NormalCommand
	{
		private int _domainID;

		protected override UserCommand Clone()
		{
			return new CmdDisableUserVirusCheck();
		}

		public override void Execute()
		{
			try
			{
				_domainID = GetInt(0);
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
			// All users of the domain are updated in one statement with no count check, so a
			// domain with no users still gets an Ack.
			SqlCommand cmd = new SqlCommand("UPDATE Users SET UseInternalScan=0 WHERE DomainID=" + _domainID.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
