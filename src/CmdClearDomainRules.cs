/*
 * Deletes every DomainRule row of the domain ID in field 0 and acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdClearDomainRules : NormalCommand
	{
		private int _domainID;

		protected override UserCommand Clone()
		{
			return new CmdClearDomainRules();
		}

		public override void Execute()
		{
			try
			{
				// Any parse failure, including a missing field or non-numeric text, gets the fixed
				// message below instead of the exception text.
				_domainID = int.Parse(Fields[0]);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception)
			{
				Nak("Invalid/missing domain ID");
				EndCommand();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			SqlCommand cmd = new SqlCommand("DELETE FROM DomainRule WHERE DomainID=" + _domainID.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
