/*
 * Deletes the SpamTrap entry whose Address equals the non-blank text in field 0, then
 * acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelSpamTrap : NormalCommand
	{
		private string _user;

		protected override UserCommand Clone()
		{
			return new CmdDelSpamTrap();
		}

		public override void Execute()
		{
			try
			{
				_user = GetStringNonBlank(0);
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
			// The address passes through DBPool.SqlQuote before being joined in, and an address
			// with no match still gets an Ack.
			SqlCommand cmd = new SqlCommand("DELETE FROM SpamTrap WHERE Address=" + DBPool.SqlQuote(_user), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
