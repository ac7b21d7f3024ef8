/*
 * Calls the stored procedure SafeSetUserVirusCheck with the domain ID from field 0 and
 * DataMax.NumUserVirus, and turns its one-row result into the reply.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdEnableUserVirusCheck : NormalCommand
	{
		private int _domainID;

		protected override UserCommand Clone()
		{
			return new CmdEnableUserVirusCheck();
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
			SqlCommand cmd = new SqlCommand("EXECUTE dbo.SafeSetUserVirusCheck " + _domainID.ToString() + "," + DataMax.NumUserVirus.ToString(), sql);
			SqlDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
			// A first column of 1 gives an Ack, any other value gives an Integrity Nak, and no row
			// gives an InternalSystem Nak. The reader is closed in every case before EndCommand.
			if(r.Read())
			{
				if(r.GetInt32(0) == 1)
					Ack();
				else
					Nak(Error.Integrity);
			}
			else
				Nak(Error.InternalSystem);
			r.Close();
			EndCommand();
		}
	}
}
