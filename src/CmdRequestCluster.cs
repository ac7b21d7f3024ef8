/*
 * Lists the clusters serving a domain: queued database work sends one reply line per matching row
 * and then acknowledges, so an unknown domain gets only the Ack.
 */
using System;
using System.Data.SqlClient;
using DataMax5;

namespace DataMaxNet.Commands
{
	internal class CmdRequestCluster : NormalCommand
	{
		private string	_domainName;

		protected override UserCommand Clone()
		{
			return new CmdRequestCluster();
		}

		public override void Execute()
		{
			try
			{
				// [1] domain name

				_domainName		= GetStringNonBlank( 0 );

				DBPool.QueueWork( new DBPool.DataOperation( Process ) );

			}
			catch( Exception e )
			{
				Nak( e.Message );
				EndCommand();
			}
		}

		private void Process( SqlConnection sql )
		{
			SqlDataReader reader;

			reader = DBPool.Execute( sql,
				"SELECT ClusterName, IP FROM ClusterQuery WHERE DomainName={0}", _domainName );

			while( reader.Read() )
			{
				FieldBuilder rl = new FieldBuilder( '+' );
				rl += reader[ 0 ];
				// The IP column is added through AddIP rather than appended as a plain field.
				rl.AddIP( reader[ 1 ] );
				TagReply( rl );
			}

			reader.Close();
			
			Ack();
			EndCommand();
	
		}
	}
}
