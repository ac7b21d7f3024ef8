/*
 * Resolves one recipient address into delivery instructions through a chain of steps queued on the
 * database pool. Each step receives a connection and queues the next: the password check, then the
 * system over-limit defaults, then the domain lookup, then the user lookup. Fields set in Execute
 * and in earlier steps carry state to later ones, so the steps must run in that order. A relay,
 * ETRN or backup domain ends the chain with one routing reply. Otherwise the user or the domain's
 * catch-all is emitted as local delivery lines, with forwards followed recursively and monitor
 * accounts for the sender and recipient domains added as extra recipients.
 */
using System;
using System.Data.SqlClient;
using System.Collections;
using DataMax5;
using Utilities;

namespace DataMaxNet.Commands
{
	internal class CmdQuickRecipient : QuickCommand
	{
		/// <summary>
		/// Request values parsed in Execute; _domainName and _defaultDomain are later overwritten
		/// with the matched domain's stored name and ID.
		/// </summary>
		private string 	_password;
		private string	_localPart;
		private string	_domainName;
		private string	_mailFromDomain;
		private int 	_defaultDomain;
		/// <summary>
		/// Stored domain type, compared against the DT_ constants below.
		/// </summary>
		private int		_domainType;
		/// <summary>
		/// User ID of the domain's catch-all account; zero means there is none, and CheckUser then
		/// skips the fallback lookup.
		/// </summary>
		private int		_catchAll;
		/// <summary>
		/// System-wide over-limit notice mode and value from the settings table, handed to every
		/// LocalForward as the fallback when a row's own values are zero.
		/// </summary>
		private int		_systemOverlimitNotice;
		private int		_systemOverlimit;
		
		/// <summary>
		/// Domain type codes as stored in the DomainType column; clustered only changes the
		/// not-found reply, while the other three make Process return a routing line instead of
		/// looking up a user.
		/// </summary>
		private static int DT_CLUSTERED		= 1;
		private static int DT_ETRN			= 2;
		private static int DT_RELAYTOHOST	= 3;
		private static int DT_BACKUP		= 4;

		protected override UserCommand Clone()
		{
			return new CmdQuickRecipient();
		}

		/// <summary>
		/// Any exception from the field getters is answered with Nak and the command ends without
		/// touching the database.
		/// </summary>
		public override void Execute()
		{
			try
			{
				// [1] dbpassword
				// [2] user
				// [3] domain
				// [4] domain id

				_password		= GetStringNonBlank( 0 );
				_localPart		= GetStringNonBlank( 1 );
				_domainName		= GetString( 2 );
				// Used as the domain ID only when the domain name field is empty.
				_defaultDomain	= GetInt( 3 );
				// Domain of the sender, used only by CheckFromMonitor; when it is empty no
				// sender-domain monitor is looked up.
				_mailFromDomain	= GetString( 4 );

				// The database work is deferred to the pool, and replies are sent from the queued
				// steps.
				DBPool.QueueWork( new DBPool.DataOperation( ValidatePass ) );
			}
			catch( Exception e )
			{
				Nak( e.Message );
				EndCommand();
			}
		}

		/// <summary>
		/// Returns an empty string for a database NULL, where GetString would throw; used for the
		/// optional delivery address and auto-respond columns.
		/// </summary>
		private string SafeString(SqlDataReader reader, int field)
		{
			if (reader.IsDBNull(field))
				return "";

			return reader.GetString(field);
		}
		//
		// The first step is to make sure we have the right database
		// password and see if we even need to look up the user.
		//
		private void ValidatePass( SqlConnection sql )
		{
			// When the password check fails the chain stops here and no later step is queued.
			if ( !ValidPass( sql, _password ) )
				return;

			// Each step queues the next rather than calling it, so each one runs as its own pool
			// work with the connection the pool supplies.
			DBPool.QueueWork( new DBPool.DataOperation( GetLimitSettings ) );
		}

		private void GetLimitSettings( SqlConnection sql )
		{
			// We often will get global settings in this command, but we don't
			// need them from every one because often someone is being forwarded
			// to in which case we don't care about the local values.
			SqlDataReader reader = DBPool.ExecuteSingle( sql,
				"SELECT OverlimitNotice, Overlimit FROM MailMaxSettings" );
			// Without the settings row there are no over-limit defaults, so the command fails with
			// an internal error.
			if ( !reader.Read() )
			{
				reader.Close();
				Nak( Error.InternalSystem );
				FlushClose();
				return;
			}
			// The notice mode is read from a byte column and widened to int; LocalForward treats 2
			// as a percentage and 3 as a byte value.
			_systemOverlimitNotice	= reader.GetByte( 0 );
			_systemOverlimit 		= reader.GetInt32( 1 );
			reader.Close();

			DBPool.QueueWork( new DBPool.DataOperation( Process ) );
		}
		//
		// When we see the email address we find it, get the
		// appropriate user who goes with the e-mail address.
		//
		private void Process( SqlConnection sql )
		{
			// Sender-domain monitor lines are tagged first, ahead of any recipient lines, and they
			// are sent even if the recipient domain is not found.
			CheckFromMonitor( sql );

			string userFields = "ID, DomainName, DomainType, DeliveryAddress, BackupPriority, CatchAll, MonitorID";
			
			SqlDataReader reader;

			// A non-empty name matches either the domain's own name or any of its aliases; the
			// left join keeps domains that have no alias rows.
			if ( _domainName.Length > 0 )
			{
				reader = DBPool.ExecuteSingle( sql,
					"SELECT " + userFields + " " +
					"FROM Domains LEFT OUTER JOIN DomainAlias ON Domains.ID = DomainAlias.DomainID " +
					"WHERE ( ( Domains.DomainName = {0} ) OR ( dbo.DomainAlias.AliasName = {0} ) )", _domainName );
			}
			else
			{
				// With no name given, the default domain ID from the request selects the domain
				// directly.
				reader = DBPool.ExecuteSingle( sql,
					"SELECT " + userFields + " FROM Domains WHERE ID={0}", _defaultDomain );
			}

			// An unknown domain gets a fixed two-line reply and no Ack.
			if ( !reader.Read() )
			{
				reader.Close();
				TagReply( "+Q\r\nZ\r\n" );

				FlushClose();
				return;
			}
	
			// The stored ID and name replace the request values, so a match on an alias continues
			// with the real domain's ID and name.
			_defaultDomain		= reader.GetInt32( 0 );
			_domainName			= reader.GetString( 1 );
			_domainType			= reader.GetByte( 2 );
			_catchAll			= reader.GetInt32( 5 );
			int monitorID		= reader.GetInt32( 6 );

			// Relay-type domains are not delivered locally: the reply carries routing data and the
			// user lookup is skipped.
			if ( _domainType == DT_ETRN ||
				 _domainType == DT_RELAYTOHOST ||
				 _domainType == DT_BACKUP )
			{
				// The delivery address may be NULL, which gives an empty address in the reply.
				string address	= SafeString( reader, 3 );
				int priority	= reader.GetInt32( 4 );

				// The reader is closed before CheckMailToMonitor runs its own query on the same
				// connection.
				reader.Close();

				CheckMailToMonitor( sql, monitorID );

				// For a backup domain, the line holds the domain name and its priority separated
				// by the 0x1F unit separator.
				if ( _domainType == DT_ETRN )
					TagReply( "+E" + address + "\r\n" );
				else if ( _domainType == DT_RELAYTOHOST )
					TagReply( "+D" + address + "\r\n" );
				else if ( _domainType == DT_BACKUP )
					TagReply( "+B" + _domainName + "\x1F" + priority + "\r\n" );

				Ack();
				FlushClose();
				return;
			}
	
			// Closed before queuing so the next step can open its own reader on the connection.
			reader.Close();
			DBPool.QueueWork( new DBPool.DataOperation( CheckUser ) );
		}

		//
		// Next step of processing: we have the domain, we
		// need to check the username.
		// 
		private void CheckUser( SqlConnection sql )
		{
			SqlDataReader reader;

			// Column order matters: indexes 0 to 9 feed LocalForward and the forward flag, 10 to
			// 14 the auto-respond line, and 15 and 16 the domain ID and monitor.
			string userFields = "Users.ID, UserName, DiscardMailFlag, DiskLimit, OverlimitWarningSent, " +
				"DomainName, Dir, OverLimitNotice, OverLimit, ForwardMailFlag, " +
				"EnableAutoRespond, RespondName, RespondAddress, RespondSubject, RespondBody, Domains.ID, MonitorID";

			// dbo.FindUserID maps the domain ID and local part to a user ID; no row means no such
			// user.
			reader = DBPool.ExecuteSingle( sql,
				"SELECT " + userFields + " " +
				"FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID " +
				"WHERE Users.ID=dbo.FindUserID( {0}, {1} )", _defaultDomain, _localPart );

			bool ok = reader.Read();

			// we didn't find the one directly, so try the catch-all
			if( !ok && _catchAll != 0 )
			{
				reader.Close();
				// The catch-all is stored as a user ID, so it is read directly without the name
				// lookup.
				reader = DBPool.ExecuteSingle( sql,
					"SELECT " + userFields + " " +
					"FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID " +
					"WHERE Users.ID={0}", _catchAll );
				
				ok = reader.Read();
			}

			if ( ok )
			{
				// When auto-respond is enabled, one line carrying name, address, subject and body
				// is tagged; NULL columns become empty fields.
				if ( reader.GetBoolean( 10 ) )
				{
					FieldBuilder ar = new FieldBuilder( '+' );
					ar += "A" + SafeString( reader, 11 );
					ar += SafeString( reader, 12 );
					ar += SafeString( reader, 13 );
					ar += SafeString( reader, 14 );
					TagReply( ar );
				}

				// local collects users to deliver into, remote collects outside addresses, and
				// alternate accumulates relay-type forward lines as one text block.
				ArrayList localForward	= new ArrayList();
				ArrayList remoteForward	= new ArrayList();
				string alternate		= "";

				// The recipient is always the first local entry, so forwards that point back to it
				// are recognised as duplicates.
				localForward.Add( new LocalForward(
					reader.GetInt32( 0 ),
					reader.GetString( 1 ),
					reader.GetBoolean( 2 ),
					reader.GetInt32( 3 ),
					reader.GetBoolean( 4 ),
					reader.GetString( 5 ),
					reader.GetString( 6 ),
					reader.GetByte( 7 ),
					reader.GetInt32( 8 ),
					_systemOverlimitNotice,
					_systemOverlimit 
					) );

				// Values needed after the reader closes are copied out first, because FindForwards
				// and the monitor lookups run their own queries.
				bool checkForwards	= reader.GetBoolean( 9 );
				int userID			= reader.GetInt32( 0 );
				// These replace the earlier domain values with those from the matched user's row,
				// which may come from the catch-all lookup.
				_domainName			= reader.GetString( 5 );
				_defaultDomain		= reader.GetInt32( 15 );
				int monitorID		= reader.GetInt32( 16 );
				reader.Close();

				bool anyMonitor = false;

				// The user's forward flag decides whether its forward list is expanded at all.
				if ( checkForwards )
				{
					FindForwards( sql, userID, localForward, remoteForward, ref alternate );
					anyMonitor = true;
				}

				// Adds the user's monitor account and the monitor of the user's domain, each only
				// if it is not already a local recipient.
				if ( FillMonitorAccounts( sql, monitorID, localForward, remoteForward, _domainName, ref alternate ) )
					anyMonitor = true;

				// Remote lines are gated on anyMonitor; the remote list is only filled by
				// FindForwards, which runs only in the cases that set this flag.
				if ( anyMonitor )
				{
					foreach( string address in remoteForward )
						TagReply( "+F" + address + "\r\n" );
				}

				// Users with the discard flag get no line, but they stay in the list so they still
				// count as already visited.
				foreach( LocalForward forward in localForward )
				{
					if ( forward._discard )
						continue;

					// Each line holds the user ID after L, the mailbox path built from directory
					// and user name, the disk limit, the over-limit flag and byte value, the
					// warning-sent flag and the domain name.
					FieldBuilder rl = new FieldBuilder( '+' );
					rl += "L" + forward._userID.ToString();
					rl += UserCommand.BuildPath( forward._directory, forward._name );
					rl += forward._diskLimit;
					rl += forward._overLimit;
					rl += forward._overValue;
					rl += forward._sentMessage;
					rl += forward._domainName;
					TagReply( rl );
				}

				// Relay-type forward lines go out last, after all local lines, as one block.
				if ( alternate.Length > 0 )
					TagReply( alternate );
	
				Ack();
				FlushClose();
			}
			else
			{
				reader.Close();

				// No user and no catch-all: a clustered domain gets a fixed two-line reply queued
				// straight to the parent connection, and every other type gets Nak with not found.
				if ( _domainType == DT_CLUSTERED )
					Parent.Queue( "+C\r\nZ\r\n" );
				else
					Nak( Error.NotFound );

				FlushClose();
			}
		}
		//
		// We arrive here when we need to check forwards.
		// We don't use the forwards themselves to locate the user,
		// we do it this way so we can pickup all the extra infos on
		// the user and also to resolve the addresses if they changed.
		//
		private void FindForwards( SqlConnection sql, int userID, ArrayList local, ArrayList remote, ref string alternate )
		{
			SqlDataReader reader;

			// Every address is read before the reader closes, because each one is then resolved
			// with further queries on the same connection.
			reader = DBPool.Execute( sql,
				"SELECT EmailAddr FROM Forwards WHERE UserID={0}", userID );

			ArrayList addresses = new ArrayList();

			while( reader.Read() )
			{
				if ( !reader.IsDBNull( 0 ) )
				{
					string add = reader.GetString( 0 );
					// Entries without an at sign are dropped, which also ensures the split below
					// yields a domain part.
					if ( add.IndexOf( '@' ) < 0 )
						continue;

					addresses.Add( add );
				}
			}
			reader.Close();

			if ( addresses.Count == 0 )
				return;

			ArrayList newUsers = new ArrayList();

			// find domain name
			foreach ( string addr in addresses )
			{
				// parts[0] is the local part and parts[1] the domain; with more than one at sign,
				// only the text between the first two is used as the domain.
				string[] parts = addr.Split('@');
				reader = DBPool.ExecuteSingle( sql,
					"SELECT ID, DomainType, DeliveryAddress, DomainName, BackupPriority, CatchAll " +
					"FROM Domains LEFT OUTER JOIN DomainAlias ON Domains.ID = DomainAlias.DomainID " +
					"WHERE ((Domains.DomainName = {0}) OR (DomainAlias.AliasName = {0}))", parts[1]);

				// A row means the domain is one of ours by name or alias, and its type decides how
				// the forward is routed.
				if ( reader.Read() )
				{
					int type = reader.GetByte( 1 );

					// If it's an ETRN forward, return type and address
					// we need it later.
					if ( type == DT_ETRN )
					{
						// The ETRN line holds the delivery address (empty if NULL), the unit
						// separator, then the full forward address.
						alternate = alternate + "+e";
                        alternate = alternate + ( reader.IsDBNull( 2 ) ? "" : reader.GetString( 2 ) );
						alternate = alternate + "\x1F";
						alternate = alternate + addr;
						alternate = alternate + "\r\n";
						reader.Close();
					}
					else if ( type == DT_RELAYTOHOST )
					{
						alternate = alternate + "+d";
                        alternate = alternate + ( reader.IsDBNull( 2 ) ? "" : reader.GetString( 2 ) );
						alternate = alternate + "\x1F";
						alternate = alternate + addr;
						alternate = alternate + "\r\n";
						reader.Close();
					}
					else if ( type == DT_BACKUP )
					{
						// The backup line has three fields: domain name, priority and the full
						// forward address.
						alternate = alternate + "+b";
						alternate = alternate + reader.GetString( 3 );
						alternate = alternate + "\x1F";
						alternate = alternate + reader.GetInt32( 4 );
						alternate = alternate + "\x1F";
						alternate = alternate + addr;
						alternate = alternate + "\r\n";
						reader.Close();
					}
					else
					{
						// For a plain local domain, the local part is looked up as a user, with
						// the domain's catch-all as the fallback.
						int domainID	= reader.GetInt32( 0 );
						int catchAll	= reader.GetInt32( 5 );
						reader.Close();

						reader = DBPool.ExecuteSingle( sql,
							"SELECT Users.ID, UserName, DiscardMailFlag, DiskLimit, OverlimitWarningSent, " +
							"DomainName, Dir, OverLimitNotice, OverLimit, ForwardMailFlag " +
							"FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID " +
							"WHERE Users.ID=dbo.FindUserID( {0}, {1} )", domainID, parts[0] );

						// found the user -- use it for local accounting
						if ( reader.Read() )
						{
							// A user already in the list is neither added again nor recursed into,
							// which stops forwarding loops from repeating forever.
							bool found = false;

							int newUserID = reader.GetInt32( 0 );

							foreach( LocalForward check in local )
							{
								if ( check._userID == newUserID )
								{
									found = true;
									break;
								}
							}

							if ( !found )
							{
								local.Add( new LocalForward(
									reader.GetInt32( 0 ),
									reader.GetString( 1 ),
									reader.GetBoolean( 2 ),
									reader.GetInt32( 3 ),
									reader.GetBoolean( 4 ),
									reader.GetString( 5 ),
                                    reader.GetString( 6 ),
									reader.GetByte( 7 ),
									reader.GetInt32( 8 ),
									_systemOverlimitNotice,
									_systemOverlimit 
									) );

								// Only newly added users with their forward flag set are expanded,
								// after this loop finishes.
								if ( reader.GetBoolean( 9 ) )
									newUsers.Add( newUserID );
							}

						}
							// didn't find our address, use the catch-all
						else if ( catchAll != 0 )
						{
							// The same duplicate check guards the catch-all user.
							bool found = false;
							foreach( LocalForward check in local )
							{
								if ( check._userID == catchAll )
								{
									found = true;
									break;
								}
							}

							if ( !found )
							{
								// The failed user-lookup reader is closed before the catch-all
								// query; in the other paths, the close at the end of the branch
								// handles it.
								reader.Close();
								reader = DBPool.ExecuteSingle( sql,
									"SELECT Users.ID, UserName, DiscardMailFlag, DiskLimit, OverlimitWarningSent, " +
									"DomainName, Dir, OverLimitNotice, OverLimit, ForwardMailFlag " +
									"FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID " +
									"WHERE Users.ID={0}", catchAll );

								if ( reader.Read() )
								{
									local.Add( new LocalForward(
										reader.GetInt32( 0 ),
										reader.GetString( 1 ),
										reader.GetBoolean( 2 ),
										reader.GetInt32( 3 ),
										reader.GetBoolean( 4 ),
										reader.GetString( 5 ),
                                        reader.GetString( 6 ),
										reader.GetByte( 7 ),
										reader.GetInt32( 8 ),
										_systemOverlimitNotice,
										_systemOverlimit 
										) );

									if ( reader.GetBoolean( 9 ) )
										newUsers.Add( catchAll );
								}
							}
						}

						// Closes whichever reader is current: the user lookup, or the catch-all
						// lookup.
						reader.Close();
					}
				}
				else
				{
					// not one of our users
					reader.Close();
	
					// Remote addresses are stored lower-cased so the duplicate check ignores case.
					string lower = addr.ToLower();
					bool found = false;
					foreach( string check in remote )
					{
						if ( check == lower )
						{
							found = true;
							break;
						}
					}

					if ( !found )
						remote.Add( lower );
				}
			}

			// Forwards of newly found users are followed with the same lists and alternate text,
			// so their recipients merge into this result.
			foreach( int nextUser in newUsers )
				FindForwards( sql, nextUser, local, remote, ref alternate );
		}

		/// <summary>
		/// Adds one monitor user as a local recipient and follows its forwards when its forward
		/// flag is set; returns true only when a new user was added. A zero ID, or one already in
		/// the list, returns false without a query.
		/// </summary>
		private bool AddMonitorAccount( SqlConnection sql, int monitorAccount, ArrayList local,
			ArrayList remote, ref string alternate )
		{
			if ( monitorAccount == 0 )
				return false;

			foreach( LocalForward info in local )
			{
				if ( info._userID == monitorAccount )
					return false;
			}

			bool retVal = false;

			SqlDataReader reader = DBPool.ExecuteSingle( sql,
				"SELECT Users.ID, UserName, DiscardMailFlag, DiskLimit, OverlimitWarningSent, " +
				"DomainName, Dir, OverLimitNotice, OverLimit, ForwardMailFlag " +
				"FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID " +
				"WHERE Users.ID={0}", monitorAccount );

			bool checkMonitor = false;
			if ( reader.Read() )
			{
				local.Add( new LocalForward(
					reader.GetInt32( 0 ),
					reader.GetString( 1 ),
					reader.GetBoolean( 2 ),
					reader.GetInt32( 3 ),
					reader.GetBoolean( 4 ),
					reader.GetString( 5 ),
					reader.GetString( 6 ),
					reader.GetByte( 7 ),
					reader.GetInt32( 8 ),
					_systemOverlimitNotice,
					_systemOverlimit 
					) );
				retVal = true;

				checkMonitor = reader.GetBoolean( 9 );
			}
			reader.Close();

			// Forwards are followed only after the reader is closed, since FindForwards runs its
			// own queries.
			if ( checkMonitor )
				FindForwards( sql, monitorAccount, local, remote, ref alternate );

			return retVal;
		}

		/// <summary>
		/// Adds the given monitor account, then looks up the monitor set on the named domain (by
		/// name or alias) and adds it too; returns true if either was added. An empty domain skips
		/// the lookup, and an unknown domain leaves the monitor at zero, which adds nothing.
		/// </summary>
		private bool FillMonitorAccounts( SqlConnection sql, int monitorAccount,
			ArrayList local, ArrayList remote, string domain, ref string alternate )
		{
			bool ok = false;

			ok = AddMonitorAccount( sql, monitorAccount, local, remote, ref alternate );

			if ( domain.Length > 0 )
			{
				SqlDataReader reader = DBPool.ExecuteSingle( sql,
					"SELECT MonitorID FROM Domains LEFT OUTER JOIN DomainAlias ON Domains.ID = DomainAlias.DomainID " +
					"WHERE ((Domains.DomainName = {0}) OR (DomainAlias.AliasName = {0}))", domain );

				monitorAccount = 0;

				if ( reader.Read() )
					monitorAccount = reader.GetInt32( 0 );

				reader.Close();

				if ( AddMonitorAccount( sql, monitorAccount, local, remote, ref alternate ) )
					ok = true;
			}

			return ok;
		}

		/// <summary>
		/// With a starting monitor of zero, only the monitor found for the sender's domain can add
		/// recipients here. Its lists are separate from the recipient's lists.
		/// </summary>
		private void CheckFromMonitor( SqlConnection sql )
		{
			ArrayList local		= new ArrayList();
			ArrayList remote	= new ArrayList();
			string alternate	= "";

			if ( FillMonitorAccounts( sql, 0, local, remote, _mailFromDomain, ref alternate ) )
			{
				foreach( string address in remote )
					TagReply( "+F" + address + "\r\n" );

				foreach( LocalForward forward in local )
				{
					if ( forward._discard )
						continue;

					FieldBuilder rl = new FieldBuilder( '+' );
					rl += "L" + forward._userID.ToString();
					rl += UserCommand.BuildPath( forward._directory, forward._name );
					rl += forward._diskLimit;
					rl += forward._overLimit;
					rl += forward._overValue;
					rl += forward._sentMessage;
					rl += forward._domainName;
					TagReply( rl );
				}

			}

			if ( alternate.Length > 0 )
				TagReply( alternate );
		}

		/// <summary>
		/// For a relay, ETRN or backup recipient domain, treats the domain's monitor user as a full
		/// local recipient: its auto-respond line, its own delivery line, its forwards and its own
		/// monitors, in the order CheckUser uses. A zero or unknown ID emits nothing.
		/// </summary>
		private void CheckMailToMonitor( SqlConnection sql, int monitorID )
		{
			if ( monitorID == 0 )
				return;

			string userFields = "Users.ID, UserName, DiscardMailFlag, DiskLimit, OverlimitWarningSent, " +
				"DomainName, Dir, OverLimitNotice, OverLimit, ForwardMailFlag, " +
				"EnableAutoRespond, RespondName, RespondAddress, RespondSubject, RespondBody, Domains.ID, MonitorID";

			SqlDataReader reader = DBPool.ExecuteSingle( sql,
				"SELECT " + userFields + " " +
				"FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID " +
				"WHERE Users.ID={0}", monitorID );

			if ( !reader.Read() )
			{
				reader.Close();
				return;
			}

			if ( reader.GetBoolean( 10 ) )
			{
				FieldBuilder ar = new FieldBuilder( '+' );
				ar += "A" + DBPool.GetNullString( reader, 11 );
				ar += reader[ 12 ];
				ar += reader[ 13 ];
				ar += reader[ 14 ];
				TagReply( ar );
			}

			ArrayList localForward	= new ArrayList();
			ArrayList remoteForward	= new ArrayList();
			string alternate		= "";

			localForward.Add( new LocalForward(
				reader.GetInt32( 0 ),
				reader.GetString( 1 ),
				reader.GetBoolean( 2 ),
				reader.GetInt32( 3 ),
				reader.GetBoolean( 4 ),
				reader.GetString( 5 ),
				DBPool.GetNullString( reader, 6 ),
				reader.GetByte( 7 ),
				reader.GetInt32( 8 ),
				_systemOverlimitNotice,
				_systemOverlimit 
				) );

			bool checkForwards	= reader.GetBoolean( 9 );
			int userID			= reader.GetInt32( 0 );
			string domainName	= reader.GetString( 5 );
			_defaultDomain		= reader.GetInt32( 15 );
			// The parameter is reused to hold the monitor set on this monitor user's own row.
			monitorID			= reader.GetInt32( 16 );
			reader.Close();

			bool anyMonitor = false;

			if ( checkForwards )
			{
				FindForwards( sql, userID, localForward, remoteForward, ref alternate );
				anyMonitor = true;
			}

			if ( FillMonitorAccounts( sql, monitorID, localForward, remoteForward, domainName, ref alternate ) )
				anyMonitor = true;

			if ( anyMonitor )
			{
				foreach( string address in remoteForward )
					TagReply( "+F" + address + "\r\n" );
			}

			foreach( LocalForward forward in localForward )
			{
				if ( forward._discard )
					continue;

				FieldBuilder rl = new FieldBuilder( '+' );
				rl += "L" + forward._userID.ToString();
				rl += UserCommand.BuildPath( forward._directory, forward._name );
				rl += forward._diskLimit;
				rl += forward._overLimit;
				rl += forward._overValue;
				rl += forward._sentMessage;
				rl += forward._domainName;
				TagReply( rl );
			}

			if ( alternate.Length > 0 )
				TagReply( alternate );
		}

		/// <summary>
		/// One local delivery target with its over-limit threshold worked out: row values override
		/// the system defaults when they are positive, then the notice mode picks how the threshold
		/// is computed.
		/// </summary>
		class LocalForward
		{
			public int		_userID;
			public string	_directory;
			public string	_name;
			public int		_diskLimit;
			public bool		_overLimit;
			public int		_overValue;
			public bool		_sentMessage;
			public string	_domainName;
			public bool		_discard;

			public LocalForward(
				int userID,
				string userName,
				bool discardMailFlag,
				int diskLimit,
				bool overlimitWarningSent,
				string domainName,
				string dir,
				int domainOverLimitNotice,
				int domainOverValue,
				int systemOverlimitNotice,
				int systemOverlimit )
			{
				_discard	= discardMailFlag;
				_userID		= userID;
				_name		= userName;
				_diskLimit	= diskLimit;
				_domainName	= domainName;
				_directory	= dir;
				int notice	= systemOverlimitNotice;
				_overValue	= systemOverlimit;

				// Zero or negative row values fall back to the system defaults.
				if ( domainOverLimitNotice > 0 )
					notice = domainOverLimitNotice;
				if ( domainOverValue > 0 )
					_overValue = domainOverValue;

				// A mode of 1 or less means no over-limit check.
				_overLimit	= notice > 1;

				// Example: disk limit 2000, mode 2 and value 80 give 2000 × 1024 × 80 / 100 =
				// 1,638,400; the long cast keeps the product from overflowing int before the
				// division. In mode 3, a value of 500 gives 512,000.
				if ( notice == 2 )		// percentage
					_overValue = (int)( ( (long)diskLimit * 1024 * _overValue ) / 100 );
				else if ( notice == 3 ) // bytes
					_overValue = _overValue * 1024;
				
				// A disabled check always carries a zero threshold.
				if ( notice <= 1 )
					_overValue = 0;

				
				_sentMessage = overlimitWarningSent;
				// An account with a disk limit of zero is reported as already warned.
				if ( diskLimit == 0 )
					_sentMessage = true;
			}
		}
	}
}
