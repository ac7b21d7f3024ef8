/*
 * Deletes the DomainAlias row whose name is the non-blank text in field 0, then acknowledges. No
 * domain ID is read, so the alias name alone picks the row.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelDomainAlias : NormalCommand
	{
		private string _alias;

		protected override UserCommand Clone()
		{
			return new CmdDelDomainAlias();
		}

		public override void Execute()
		{
			try
			{
				_alias = GetStringNonBlank(0);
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
			// The alias passes through DBPool.SqlQuote, and a name with no row still gets an Ack.
			SqlCommand cmd = new SqlCommand("DELETE FROM DomainAlias WHERE ALIASNAME=" + DBPool.SqlQuote(_alias), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
