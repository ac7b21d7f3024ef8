/*
 * Deletes the user alias named in field 1 within the domain ID in field 0, then acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelAlias : NormalCommand
	{
		private int _domainID;
		private string _alias;

		protected override UserCommand Clone()
		{
			return new CmdDelAlias();
		}

		public override void Execute()
		{
			try
			{
				_domainID = GetInt(0);
				_alias = GetStringNonBlank(1);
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
			// The 60 plus the alias length is only the builder's starting capacity. The alias goes
			// through DBPool.SqlQuote before it is formatted in.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(60 + _alias.Length);
			sb.AppendFormat("DELETE FROM UserAlias WHERE DomainID={0} AND Alias={1}", _domainID, DBPool.SqlQuote(_alias));

			SqlCommand cmd = new SqlCommand(sb.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
