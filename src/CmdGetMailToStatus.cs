/*
 * Decides how mail to a recipient should be handled. Process finds the domain by name or alias, or
 * by ID when the name is empty. It answers first by the domain's state and type, then looks up the
 * local part. If no user is found, it falls back to clustered handling, then the catch-all user,
 * then 'D'. Every path sends one reply and ends the command.
 */
using System;
using System.Text;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdGetMailToStatus : NormalCommand
	{
		private static int DT_CLUSTERED = 1;
		private static int DT_ETRN = 2;
		private static int DT_RELAYTOHOST = 3;
		private static int DT_BACKUP = 4;

		private string _localPart;
		private string _domainName;
		private int _domainID;

		protected override UserCommand Clone()
		{
			return new CmdGetMailToStatus();
		}

		public override void Execute()
		{
			try
			{
				_localPart = GetStringNonBlank (0);
				// The domain name may be empty; in that case the ID in argument 2 selects the
				// domain instead.
				_domainName = GetString (1);
				_domainID = GetInt (2);

				DBPool.QueueWork (new DBPool.DataOperation (Process));
			}
			catch (System.Exception x)
			{
				Nak(x.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql)
		{
			SqlDataReader reader;
			string selects = "ID, DomainName, DisableSMTPFlag, DomainType, DeliveryAddress, UseInternalScan, CatchAll";
			if (_domainName.Length > 0)
			{
				reader = DBPool.ExecuteSingle(sql,
					"SELECT " + selects +
					" FROM Domains LEFT OUTER JOIN DomainAlias ON Domains.ID = DomainAlias.DomainID "
					+ "WHERE ((Domains.DomainName = {0}) OR (dbo.DomainAlias.AliasName = {0}))", _domainName);
			}
			else
			{
				reader = DBPool.ExecuteSingle(sql,
					"SELECT " + selects + " FROM Domains WHERE ID={0}", _domainID);
			}

			if (!reader.Read())
			{
				reader.Close();
				TagReply("U\r\n");
				EndCommand();
				return;
			}

			// These are replaced with the ID and name from the matched row, so an alias resolves
			// to its own domain for the user lookup.
			_domainID = reader.GetInt32 (0);
			_domainName = reader.GetString (1);
			// Disabled SMTP replies 'd' before the domain type is looked at.
			if (reader.GetBoolean (2))
			{
				reader.Close ();
				TagReply ("d\r\n");
				EndCommand ();
				return;
			}

			int domainType = reader.GetByte (3);
			if (domainType == DT_ETRN || domainType == DT_RELAYTOHOST || domainType == DT_BACKUP)
			{
				if (domainType == DT_ETRN)
				{
					// ETRN replies 'E' with the delivery address (empty when null) and the scan
					// flag. Relay replies 'F' with the flag only. Backup replies 'L' with 0, two
					// empty strings and false.
					FieldBuilder etrnBuilder = new FieldBuilder ('E');
					etrnBuilder += (reader.IsDBNull (4)) ? "" : reader.GetString (4);
					// Scanning is on only when the domain column is set, NumDomainVirus is
					// non-zero and DataMax.UseInternalScan is true.
					etrnBuilder += (reader.GetBoolean (5) && DataMax.NumDomainVirus != 0 && DataMax.UseInternalScan);
					TagReply (etrnBuilder);
				}
				else if (domainType == DT_RELAYTOHOST)
				{
					FieldBuilder relayBuilder = new FieldBuilder ('F');
					relayBuilder += (reader.GetBoolean (5) && DataMax.NumDomainVirus != 0 && DataMax.UseInternalScan);
					TagReply (relayBuilder);
				}
				else
				{
					FieldBuilder backupBuilder = new FieldBuilder ('L');
					backupBuilder += 0;
					backupBuilder += "";
					backupBuilder += "";
					backupBuilder += false;

					TagReply (backupBuilder);
				}
				reader.Close ();
				EndCommand ();
				return;
			}

			int catchAll = 0;
			// A null CatchAll is treated as 0, which means there is no catch-all.
			if (!reader.IsDBNull (6))
			{
				catchAll = reader.GetInt32 (6);
			}

			reader.Close ();

			reader = DBPool.ExecuteSingle(sql, "SELECT Type, UserName, DiskLimit, Domains.Dir, Users.UseInternalScan "
					+ "FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID WHERE Users.ID=dbo.FindUserID( {0}, {1} )",
					_domainID, _localPart);
			if (reader.Read())
			{
				// User type 2 replies with a bare 'S' line.
				if (reader.GetByte (0) == 2)
				{
					TagReply ("S\r\n");
				}
				else
				{
					FieldBuilder localBuilder = new FieldBuilder ('L');
					localBuilder += reader[2];
					// The mailbox path is BuildPath of the domain's Dir and the user name, placed
					// between the disk limit and the scan flag.
					localBuilder += BuildPath (reader.GetString(3), reader.GetString(1));
					localBuilder += (reader.GetBoolean(4) && DataMax.NumUserVirus != 0 && DataMax.UseInternalScan);

					TagReply (localBuilder);
				}
			}
			else if (domainType == DT_CLUSTERED)
			{
				// A clustered domain answers 'C' for any unknown local part, before the catch-all
				// is considered.
				TagReply ("C\r\n");
			}
			else if (catchAll != 0)
			{
				//assume if we have a catch-all, that is not shared
				reader.Close ();
				// The catch-all is a user ID looked up directly rather than through FindUserID. An
				// ID with no matching user gets Nak Unknown.
				reader = DBPool.ExecuteSingle(sql, "SELECT Type, UserName, DiskLimit, Domains.Dir, Users.UseInternalScan "
						+ "FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID WHERE Users.ID={0}", catchAll);
				if (reader.Read ())
				{
					FieldBuilder builder = new FieldBuilder ('L');
					builder += reader[2];
					builder += BuildPath (reader.GetString(3), reader.GetString(1));
					builder += (reader.GetBoolean(4) && DataMax.NumUserVirus != 0 && DataMax.UseInternalScan);

					TagReply (builder);
				}
				else
				{
					Nak (Error.Unknown);
				}
			}
			else
			{
				TagReply ("D\r\n");
			}

			// Closes whichever reader is current, which is the catch-all reader if one was opened.
			reader.Close ();

			EndCommand ();
		}
	}
}
