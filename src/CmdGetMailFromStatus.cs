/*
 * Decides whether a sender address may send mail, and on what terms, given the server IP and the
 * client IP. Process runs a fixed order of checks: empty address, malformed address, domain bans,
 * address blocks, domain type, smart hosting, disabled SMTP, and finally the user's send limits
 * and authentication rule. The first check that fires sends one reply and ends the command.
 * Domain, user and global MailMaxSettings rows are read in turn, and later values override earlier
 * ones.
 */
using System;
using System.Text;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdGetMailFromStatus : NormalCommand
	{
		/// <summary>
		/// These DomainType values cut the check short before any user lookup.
		/// </summary>
		private static int DT_ETRN = 2;
		private static int DT_RELAYTOHOST = 3;
		private static int DT_BACKUP = 4;

		private int _IP;
		private int _userIP;
		private string _email;

		protected override UserCommand Clone()
		{
			return new CmdGetMailFromStatus();
		}

		public override void Execute()
		{
			try
			{
				// GetString is used rather than GetStringNonBlank, so an empty sender is accepted
				// here and answered 'U' in Process.
				_email = GetString (0);
				_IP = GetIP (1);
				_userIP = GetIP (2);

				DBPool.QueueWork (new DBPool.DataOperation (Process));
			}
			catch (System.Exception x)
			{
				Nak (x.Message);
				EndCommand ();
			}
		}
		private void Process(SqlConnection sql)
		{
			// An empty sender gets 'U' before any query runs.
			if (_email.Length == 0)
			{
				TagReply("U\r\n");
				EndCommand();
				return;
			}

			// Exactly one '@' is required. "a@b@c" splits into three parts and is Nak'd, while
			// "@host" yields an empty local part and passes.
			string[] parts = _email.Split('@');
			if (parts.Length != 2)
			{
				Nak("Missing the @ from the e-mail");
				EndCommand();
				return;
			}

			//Check BANmax lists
			if (((int)DBPool.ExecuteScalar(sql,	"SELECT COUNT(*) FROM DomainBlocks WHERE IP={0} AND Ban={1}", _IP, parts[1])) > 0
					|| ((int)DBPool.ExecuteScalar(sql, "SELECT COUNT(*) FROM GlobalDomainBlocks WHERE Ban={0}", parts[1])) > 0)
			{
				// Replies 'B' when the domain part appears in DomainBlocks for this server IP or
				// in GlobalDomainBlocks. COUNT(*) comes back as an int, hence the casts.
				TagReply("B\r\n");
				EndCommand();
				return;
			}

			//verify user
			if (((int)DBPool.ExecuteScalar(sql, "SELECT COUNT(*) FROM UserBlocks WHERE IP={0} AND Email={1}", _IP, _email)) > 0
					|| ((int)DBPool.ExecuteScalar(sql, "SELECT COUNT(*) FROM GlobalUserBlocks WHERE Email={0}", _email)) > 0)
			{
				// Replies 'A' when the full address is blocked for this IP or globally. This check
				// runs after the domain check, so a banned domain always answers 'B' first.
				TagReply("A\r\n");
				EndCommand();
				return;
			}

			// Finds the sender's domain by name or alias. An unknown domain gets 'U'.
			SqlDataReader reader = DBPool.ExecuteSingle(sql, "SELECT ID, DomainType, UseInternalScan, SmartHosting, SmartHostAddress, SendLimitMessages, SendLimitBytes, MessageByteLimit, DisableSMTPFlag "
					+ "FROM Domains LEFT OUTER JOIN DomainAlias ON Domains.ID = DomainAlias.DomainID "
					+ "WHERE ((Domains.DomainName = {0}) OR (DomainAlias.AliasName = {0}))", parts[1]);
			if (!reader.Read())
			{
				reader.Close();
				TagReply("U\r\n");
				EndCommand();
				return;
			}
			int domainID = reader.GetInt32 (0);
			int domainType = reader.GetByte (1);
			// Domain-level scanning needs both the domain's UseInternalScan column and a
			// NumDomainVirus above zero.
			bool useInternalVirusScan = (reader.GetBoolean(2) && DataMax.NumDomainVirus > 0);

			if (domainType == DT_ETRN || domainType == DT_RELAYTOHOST || domainType == DT_BACKUP)
			{
				if (domainType == DT_ETRN)
				{
					// For the ETRN type this sends an 'L' line with user ID 0, both remaining
					// counts at 2000000000, authentication required, a byte limit of 0 and the
					// domain scan flag.
					FieldBuilder etrnBuilder = new FieldBuilder ('L');
					etrnBuilder += 0;
					etrnBuilder += 2000000000;
					etrnBuilder += 2000000000;
					etrnBuilder += true;
					etrnBuilder += 0;
					etrnBuilder += useInternalVirusScan;
					TagReply (etrnBuilder);
				}
				else if (domainType == DT_RELAYTOHOST)
				{
					// Relay-to-host gets an 'F' line with an empty field and the scan flag. Backup
					// gets the same shape, but with scanning set to false.
					FieldBuilder relayBuilder = new FieldBuilder ('F');
					relayBuilder += "";
					relayBuilder += useInternalVirusScan;
					TagReply (relayBuilder);
				}
				else
				{
					FieldBuilder backupBuilder = new FieldBuilder ('F');
					backupBuilder += "";
					backupBuilder += false;
					TagReply (backupBuilder);
				}
				reader.Close ();
				EndCommand ();
				return;
			}

			int domainSmartHosting = reader.GetByte(3);
			// The domain's values are taken now because the user query may find no row. In that
			// case they stand as the defaults.
			string domainSmartHostAddress = (reader.IsDBNull (4)) ? "" : reader.GetString (4);
			int domainMaxSend = reader.GetInt32(5);
			int domainMaxSendBytes = reader.GetInt32(6);
			int domainMessageByteLimit = reader.GetInt32(7);
			bool domainDisableSMTP = reader.GetBoolean(8);
			reader.Close();

			int userID = 0;
			int userType = 0;
			int messageByteLimit = 0;
			int reliefFromMessages = 0;
			int reliefFromBytes = 0;
			int dateLastSend = 0;
			int messagesSent = 0;
			int bytesSent = 0;
			int lastIP = 0;
			int lastConnectionTime = 0;
			bool userUseInternalVirusScan = false;
			bool overrideAuth = false;

			// When a user row is found, it overrides smart hosting, disable-SMTP and the send
			// limits with values from that user's joined Domains row.
			reader = DBPool.ExecuteSingle(sql, "SELECT Users.ID, Type, Users.MessageByteLimit, OverrideSendLimit, "
					+ "Users.SendLimitMessages, Users.SendLimitBytes, "
					+ "LastSend, MessagesSent, BytesSent, LastIP, LastConnectTime, Users.UseInternalScan, SmartHosting, SmartHostAddress, "
					+ "Domains.SendLimitMessages, Domains.SendLimitBytes, Domains.MessageByteLimit, DisableSMTPFlag, OverrideAuthFlag "
					+ "FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID "
					+ "WHERE Users.ID=dbo.FindUserID( {0}, {1} )", domainID, parts[0]);
			if (reader.Read())
			{
				userID = reader.GetInt32(0);
				userType = reader.GetByte(1);

				messageByteLimit = reader.GetInt32(2);
				// If OverrideSendLimit is set, the user's own limits apply; otherwise the domain's
				// columns 14 and 15 are used.
				if (reader.GetBoolean(3))
				{
					domainMaxSend = reader.GetInt32(4);
					domainMaxSendBytes = reader.GetInt32(5);
				}
				else
				{
					domainMaxSend = reader.GetInt32(14);
					domainMaxSendBytes = reader.GetInt32(15);
				}

				dateLastSend = reader.GetInt32(6);
				messagesSent = reader.GetInt32(7);
				bytesSent = reader.GetInt32(8);
				lastIP = reader.GetInt32(9);
				lastConnectionTime = reader.GetInt32(10);

				userUseInternalVirusScan = reader.GetBoolean(11) && DataMax.NumUserVirus != 0 && DataMax.UseInternalScan;

				domainSmartHosting = reader.GetByte(12);
				domainSmartHostAddress = (reader.IsDBNull(13)) ? "" : reader.GetString(13);

				// A limit of zero means unset. The byte limit falls back from the user to the
				// domain here, and to MailMaxSettings further down.
				if (messageByteLimit == 0)
				{
					messageByteLimit = reader.GetInt32(16);
				}

				domainDisableSMTP = reader.GetBoolean(17);

				overrideAuth = reader.GetBoolean(18);
			}
			reader.Close();

			// Smart hosting 0 defers to the global setting in MailMaxSettings.
			if (domainSmartHosting == 0)
			{
				reader = DBPool.ExecuteSingle(sql, "SELECT SmartHosting, SmartHostAddress FROM MailMaxSettings");
				if (reader.Read())
				{
					domainSmartHosting = reader.GetByte(0);
					domainSmartHostAddress = reader.GetString(1);
				}
				reader.Close();
			}

			// Smart hosting 2 replies 'S' with the host address and the domain-level scan flag. It
			// comes before the disable-SMTP and user checks, so it also applies to unknown users.
			if (domainSmartHosting == 2)
			{
				FieldBuilder builder = new FieldBuilder('S');
				builder += domainSmartHostAddress;
				builder += useInternalVirusScan;
				TagReply(builder);
				EndCommand();
				return;
			}

			if (domainDisableSMTP)
			{
				TagReply("d\r\n");
				EndCommand();
				return;
			}

			// userID stays 0 when the user query found nothing, and that path ends at 'D'.
			if (userID != 0)
			{
				// User type 1 is refused with 'A', the same tag a blocked address gets.
				if (userType == 1)
				{
					TagReply("A\r\n");
					EndCommand();
					return;
				}

				//Calculate remaining messages & bytes
				int remainingMessages = 2000000000;
				int remainingMessageBytes = 2000000000;

				// Days since the Unix epoch. The message and byte counts are reset only when the
				// last send was on an earlier day.
				int today = DataMax.UnixTime()/86400;
				// A limit of 0 leaves the count at 2000000000. Example: a limit of 100 with 40
				// sent today gives 60. If the last send was on an earlier day, the result is the
				// full 100. With 120 sent today the result is -20, which replies 'O'.
				if (domainMaxSend > 0)
				{
					remainingMessages = domainMaxSend - ((today == dateLastSend) ? messagesSent : 0);
				}
				if (domainMaxSendBytes > 0)
				{
					remainingMessageBytes = domainMaxSendBytes - ((today == dateLastSend) ? bytesSent : 0);
				}

				// Authentication starts out required, and SMTPAuth 2 waives it. When PopBeforeSend
				// is on, it then decides afresh, and overrideAuth has the last word.
				bool requireAuth = true;
				reader = DBPool.ExecuteSingle(sql, "SELECT SMTPAuth, MessageByteLimit, PopBeforeSend, TimeToLive FROM MailMaxSettings");
				if (reader.Read())
				{
					if (reader.GetByte(0) == 2)
					{
						requireAuth = false;
					}

					if (messageByteLimit == 0)
					{
						messageByteLimit = reader.GetInt32(1);
					}

					// With PopBeforeSend on, authentication is waived when the same IP connected
					// within TimeToLive minutes, and required otherwise; OverrideAuthFlag forces
					// authentication back on.
					if (reader.GetBoolean(2))
					{
						if (lastIP != _userIP
								|| lastConnectionTime == 0
								|| ( DataMax.UnixTime() - lastConnectionTime > reader.GetInt32(3) * 60))
						{
							requireAuth = true;
						}
						else
						{
							requireAuth = false;
						}
					}

					if (overrideAuth)
					{
						requireAuth = true;
					}

					// A negative count on either limit replies 'O'. A remaining count of exactly 0
					// still passes as an 'L' line.
					if (remainingMessageBytes < 0 || remainingMessages < 0)
					{
						TagReply("O\r\n");
					}
					else
					{
						FieldBuilder builder = new FieldBuilder('L');
						builder += userID;
						builder += remainingMessages;
						builder += remainingMessageBytes;
						builder += requireAuth;
						builder += messageByteLimit;
						builder += userUseInternalVirusScan;
						TagReply(builder);
					}
				}
				else
				{
					// Without a MailMaxSettings row, a known user still gets 'D'.
					TagReply("D\r\n");
				}
				reader.Close();
			}
			else
			{
				TagReply("D\r\n");
			}

			EndCommand();
		}
	}
}
