using System;
using System.Data.SqlClient;
using DataMax5;

namespace DataMaxNet.Commands
{
	internal class CmdSetDNSOverrides : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdSetDNSOverrides();
		}


		public override void Execute()
		{
			DBPool.QueueWork( new DBPool.DataOperation( Process ) );
		}

		private void Process( SqlConnection sql )
		{
			SqlCommand exec = new SqlCommand("DELETE FROM DNSOverride", sql);
			exec.ExecuteNonQuery();

			for( int i = 0; i < Fields.Length; i++ )
			{
				try
				{
					int newIP = GetIP( i );

					exec = new SqlCommand("INSERT INTO DNSOverride VALUES(" + newIP + ")", sql);
					try
					{
						exec.ExecuteNonQuery();
					}
					catch(System.Data.SqlClient.SqlException )
					{}
				}
				catch( Exception )
				{
					Nak( "Illegal IP in field " + i );
					EndCommand();
					return;
				}
			}

			Ack();
			EndCommand();
		}
	}
}
