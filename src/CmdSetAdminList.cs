/*
 * Replaces the set of domains a user administers: all the user's rows are deleted, then one row is
 * inserted for each remaining field.
 */
using System;
using System.Data.SqlClient;
using DataMax5;

namespace DataMaxNet.Commands
{
	internal class CmdSetAdminList : NormalCommand
	{
		private int		_userID;

		protected override UserCommand Clone()
		{
			return new CmdSetAdminList();
		}


		public override void Execute()
		{
			try
			{
				// [1] userID
				// [x] list of domain IDs

				_userID = int.Parse( Fields[ 0 ] );

				DBPool.QueueWork( new DBPool.DataOperation( Process ) );
			}
			catch( Exception )
			{
				Nak( "Invalid/missing user ID" );
				EndCommand();
			}
		}

		private void Process( SqlConnection sql )
		{
			SqlCommand exec = new SqlCommand( "DELETE FROM AdminList WHERE UserID=" + _userID, sql );
			exec.ExecuteNonQuery();

			for( int i = 1; i < Fields.Length; i++ )
			{
				// A non-numeric domain ID or a failed insert is skipped silently; the Ack is sent
				// regardless.
				try
				{
					int newID = int.Parse( Fields[ i ] );

					exec = new SqlCommand( "INSERT INTO AdminList VALUES (" + _userID + "," + newID + ")", sql );
					exec.ExecuteNonQuery();
				}
				catch( Exception )
				{}
			}

			Ack();
			EndCommand();
		}
	}
}
