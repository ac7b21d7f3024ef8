/*
 * Replaces the whole DNS override list with the IPs given as fields, inside one transaction; with
 * no fields, the list is simply cleared.
 */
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
			// A bad IP leaves the old list, so the work is one transaction.
			SqlTransaction tran = sql.BeginTransaction();
			SqlCommand exec = new SqlCommand("DELETE FROM DNSOverride", sql, tran);
			exec.ExecuteNonQuery();

			for( int i = 0; i < Fields.Length; i++ )
			{
				try
				{
					int newIP = GetIP( i );

					exec = new SqlCommand("INSERT INTO DNSOverride VALUES(" + newIP + ")", sql, tran);
					// A database error on a single insert is ignored and the loop continues; only
					// an unparseable IP rolls everything back.
					try
					{
						exec.ExecuteNonQuery();
					}
					catch(System.Data.SqlClient.SqlException )
					{}
				}
				catch( Exception )
				{
					tran.Rollback();
					Nak( "Illegal IP in field " + i );
					EndCommand();
					return;
				}
			}

			// The commit is reached only after every field has parsed.
			tran.Commit();
			Ack();
			EndCommand();
		}
	}
}
