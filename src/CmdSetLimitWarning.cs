/*
 * Marks a user as already sent the over-limit warning, once the database password check passes.
 */
using System;
using System.Data.SqlClient;
using DataMax5;

namespace DataMaxNet.Commands
{
	internal class CmdSetLimitWarning : QuickCommand
	{
		private string 	_password;
		private int		_userID;

		protected override UserCommand Clone()
		{
			return new CmdSetLimitWarning();
		}

		public override void Execute()
		{
			try
			{
				// [1] dbpassword
				// [2] user ID

				_password		= GetStringNonBlank( 0 );
				_userID			= GetInt( 1 );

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
			if ( !ValidPass( sql, _password ) )
				return;

			DBPool.ExecuteNonQuery( sql,
				"UPDATE Users SET OverlimitWarningSent=1 WHERE ID={0}", _userID );
			
			// Success sends no Ack; the parent connection is flushed and closed instead, and a
			// failed password check has already returned before this.
			Parent.FlushClose();

			EndCommand();
		}

	}
}
