/*
 * Deletes the GlobalUserBlocks entries whose Email equals the non-blank text in field 0, then
 * acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelGlobalUserBlock : NormalCommand
	{
		private string _user;

		protected override UserCommand Clone()
		{
			return new CmdDelGlobalUserBlock();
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
			System.Text.StringBuilder sb = new System.Text.StringBuilder(60 + _user.Length);
			// The address passes through DBPool.SqlQuote before formatting. The starting capacity
			// of 60 plus its length only sizes the buffer.
			sb.AppendFormat("DELETE FROM GlobalUserBlocks WHERE Email={0}", DBPool.SqlQuote(_user));

			SqlCommand cmd = new SqlCommand(sb.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
