/*
 * Updates the connection record for one IP with a default domain ID and display domain; parse
 * errors are refused in Execute, and database errors come back as Nak with their message.
 */
using System;
using System.Data.SqlClient;
using DataMax5;

namespace DataMaxNet.Commands
{
	internal class CmdSetIP : NormalCommand
	{
		private UpdateBuilder	_update;
		private int				_IP;


		protected override UserCommand Clone()
		{
			return new CmdSetIP();
		}

		public override void Execute()
		{
			try
			{
				// [1] IP
				// [2] Default domain
				// [3] Display domain

				_update = new UpdateBuilder();
				int i = 0;
				// GetIP turns the address field into the integer compared against the IP column.
				_IP = GetIP( i++ );
				_update.AddInt( "DefaultDomainID", Fields[ i++ ] );
				_update.AddString( "DisplayDomain", Fields[ i++ ] );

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
			try
			{
				SqlCommand exec = new SqlCommand("UPDATE Connections SET " + _update.ToString() + " WHERE IP=" + _IP, sql);
				exec.ExecuteNonQuery();

				Ack();
			}
			catch( System.Data.SqlClient.SqlException e )
			{
				Nak( e.Message );
			}
			
			EndCommand();
		}
	}
}
