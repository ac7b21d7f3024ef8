/*
 * Deletes the GlobalDomainBlocks entries whose Ban equals the non-blank domain text in field 0,
 * then acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelGlobalDomainBlock : NormalCommand
	{
		private string _domain;

		protected override UserCommand Clone()
		{
			return new CmdDelGlobalDomainBlock();
		}

		public override void Execute()
		{
			try
			{
				_domain = GetStringNonBlank(0);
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
			// The capacity of 60 plus the domain length only sizes the builder. The domain is
			// quoted by DBPool.SqlQuote before it is formatted into the statement.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(60 + _domain.Length);
			sb.AppendFormat("DELETE FROM GlobalDomainBlocks WHERE Ban={0}", DBPool.SqlQuote(_domain));

			SqlCommand cmd = new SqlCommand(sb.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
