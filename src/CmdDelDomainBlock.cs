/*
 * Removes the DomainBlocks entry that pairs the IP in field 0 with the domain text in field 1,
 * then acknowledges.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelDomainBlock : NormalCommand
	{
		private int _IP;
		private string _domain;

		protected override UserCommand Clone()
		{
			return new CmdDelDomainBlock();
		}

		public override void Execute()
		{
			try
			{
				_IP = GetIP(0);
				_domain = GetStringNonBlank(1);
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
			// Both values go to DBPool.ExecuteNonQuery as arguments for its {0} and {1}
			// placeholders. A row is removed only when both match.
			DBPool.ExecuteNonQuery(sql, "DELETE FROM DomainBlocks WHERE IP={0} AND Ban={1}", _IP, _domain);
			Ack();
			EndCommand();
		}
	}
}
