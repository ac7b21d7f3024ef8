using System;
using System.Data.SqlClient;
using DataMax5;

namespace DataMaxNet.Commands
{
	internal class CmdSetDomainRecord : CmdDomainBase
	{
		private UpdateBuilder	_update;
		private int				_domainID;
		private bool			_useInternalScan;
		private int				_smartHosting;
		private string			_smartHostAddress;

		protected override UserCommand Clone()
		{
			return new CmdSetDomainRecord();
		}

		public override void Execute()
		{
			try
			{
				_update = new UpdateBuilder();
				int i = 0;
				// 0 domain ID
				_domainID = int.Parse( Fields[ i++ ] );
				// 1 domain name
				_update.AddStringNonBlank( "DomainName", Fields[ i++ ] );
				// 2 mail directory
				_update.AddStringNonBlank( "Dir", Fields[ i++ ] );
				// 3 domain user limit
				_update.AddInt( "AccountLimit", Fields[ i++ ] );
				// 4 domain type
				_update.AddInt( "DomainType", Fields[ i++ ] );
				// 5 delivery address
				_update.AddString( "DeliveryAddress", Fields[ i++ ] );
				// 6 smart hosting
				_smartHosting = GetInt( i );
				_update.AddInt( "SmartHosting", Fields[ i++ ] );
				// 7 smart host address
				_smartHostAddress = Fields[ i ];
				// Kept for ClearSmartHostIfLocal after the update; a blank address skips that
				// call.
				_update.AddString( "SmartHostAddress", Fields[ i++ ] );
				// 8 disk limit
				_update.AddInt( "DefaultDiskLimit", Fields[ i++ ] );
				// 9 send limits
				_update.AddInt( "SendLimitMessages", Fields[ i++ ] );
				// Field 10, the byte send limit.
				_update.AddInt( "SendLimitBytes", Fields[ i++ ] );
				// 11 does this domain enable smtp
				_update.AddBit( "DisableSMTPFlag", Fields[ i++ ] );
				// 12 does this domain enable pop3
				_update.AddBit( "DisablePop3Flag", Fields[ i++ ] );
				// 13 does this domain enable imap4
				_update.AddBit( "DisableImap4Flag", Fields[ i++ ] );
				// 14 housekeeping
				_update.AddInt( "HousekeepingType", Fields[ i++ ] );
				// Field 15, the housekeeping threshold.
				_update.AddInt( "HousekeepingThresh", Fields[ i++ ] );
				// 16 catch all
				_update.AddInt( "CatchAll", Fields[ i++ ] );
				// 17 over limits
				_update.AddInt( "OverlimitNotice", Fields[ i++ ] );
				// Field 18, the over-limit value paired with field 17.
				_update.AddInt( "Overlimit", Fields[ i++ ] );
				// 19 blank password setting
				_update.AddInt( "BlankPasswordSetting", Fields[ i++ ] );
				// 20 priority
				_update.AddInt( "BackupPriority", Fields[ i++ ] );
				// 21 message size limit
				_update.AddInt( "MessageByteLimit", Fields[ i++ ] );
				// 22 monitor domain
				_update.AddInt( "MonitorID", Fields[ i++ ] );
				// LAST FIELD
				_useInternalScan = false;
				// Field 23 is optional; without it internal scanning is turned off.
				if( i < Fields.Length )
				{
					// 23 use internal scan
					_useInternalScan = ( Fields[ i++ ][ 0 ] == 'Y' );
				}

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
			bool warn = false;
			try
			{
				// force unchecking of internal anti-virus scan if the number of users goes over our
				// license limit.

				SqlCommand exec;
				// When scanning is requested, it is switched off and the reply becomes a warning
				// once the user count in column 3 of GetUserStats reaches DataMax.NumDomainVirus.
				// A value of -1 means no cap. No stats row also turns scanning off, but without a
				// warning.
				if( _useInternalScan )
				{
					exec = new SqlCommand( "EXECUTE GetUserStats", sql );
					SqlDataReader reader = exec.ExecuteReader();
					if( reader.Read() )
					{
						int total = reader.GetInt32( 3 );

						if( DataMax.NumDomainVirus != -1 && total >= DataMax.NumDomainVirus )
						{
							warn = true;
							_useInternalScan = false;
						}
					}
					else
					{
						_useInternalScan = false;
					}

					reader.Close();
				}

				// Always written, so a record saved without field 23 clears UseInternalScan.
				_update.AddBit( "UseInternalScan", _useInternalScan ? "Y" : "N" );

				exec = new SqlCommand("UPDATE Domains SET " + _update.ToString() + " WHERE ID=" + _domainID, sql);
				exec.ExecuteNonQuery();

				if( _smartHostAddress.Length > 0 )
					CmdDomainBase.ClearSmartHostIfLocal( sql, _smartHostAddress, _domainID );

				if( warn )
					Warn();
				else
					Ack();
			}
			catch( System.Data.SqlClient.SqlException ex )
			{
				// Both database outcomes still reach EndCommand below.
				if( ex.Number == (int)SqlError.DuplicateKeyRow )
				{
					Nak( Error.Integrity );
				}
				else
				{
					Nak( Error.InternalSystem );
				}
			}

			EndCommand();
		}

	}
}
