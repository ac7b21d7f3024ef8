/*
 * Parses a new user from the request fields on the calling thread, then queues Process on the
 * database pool to check for a clashing alias, optionally test the internal virus scan limit,
 * insert the row and reply with the new user's ID. Execute must run first because it sets _insert,
 * _domainID, _userName and _useInternalScan, which Process reads. A parse error in Execute, or a
 * missing required field, is reported as a Nak before anything reaches the database.
 */
using System;
using System.Data.SqlClient;

//add a user to the Users table.
//in: AddUser + DomainID + UserName + FirstName + LastName + Type + DiskLimit + RemoteAdminFlag + DiscardMailFlag + ForwardMailFlag + OverrideAuthFlag + OverrideSendLimit + SendLimitMessages + SendLimitBytes + HousekeepingType + HousekeepingThresh + SystemAdmin + MessageByteLimit
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAddUser : NormalCommand
	{
		private InsertBuilder _insert;
		int _domainID;
		string _userName;
		bool _useInternalScan;

		protected override UserCommand Clone()
		{
			return new CmdAddUser();
		}

		public override void Execute()
		{
			try
			{
				_insert=new InsertBuilder();
				int f=0;
				// The domain ID and user name are parsed into fields for the alias check, and the
				// same raw fields are also added to the insert; f only advances on the insert
				// line.
				_domainID=GetInt(f);
				_insert.AddInt("DomainID",Fields[f++]);
				_userName=GetStringNonBlank(f);
				_insert.AddStringNonBlank("UserName",Fields[f++]);
				_insert.AddString("FirstName",Fields[f++]);
				_insert.AddString("LastName",Fields[f++]);
				_insert.AddInt("Type",Fields[f++]);
				_insert.AddInt("DiskLimit",Fields[f++]);
				_insert.AddBit("RemoteAdminFlag",Fields[f++]);
				_insert.AddBit("DiscardMailFlag",Fields[f++]);
				_insert.AddBit("ForwardMailFlag",Fields[f++]);
				_insert.AddBit("OverrideAuthFlag",Fields[f++]);
				_insert.AddBit("OverrideSendLimit",Fields[f++]);
				_insert.AddInt("SendLimitMessages",Fields[f++]);
				_insert.AddInt("SendLimitBytes",Fields[f++]);
				_insert.AddInt("HousekeepingType",Fields[f++]);
				_insert.AddInt("HousekeepingThresh",Fields[f++]);
				_insert.AddBit("SystemAdmin",Fields[f++]);
				_insert.AddInt("MessageByteLimit",Fields[f++]);
				// The auto-respond fields are optional at the end of the request; any that are
				// absent default to "N" or an empty string, so a shorter field list still inserts.
				_insert.AddBit("EnableAutoRespond",f<Fields.Length ? Fields[f++]:"N");
				_insert.AddString("RespondName",f<Fields.Length ? Fields[f++]:"");
				_insert.AddString("RespondAddress",f<Fields.Length ? Fields[f++]:"");
				_insert.AddString("RespondSubject",f<Fields.Length ? Fields[f++]:"");
				_insert.AddString("RespondBody",f<Fields.Length ? Fields[f++]:"");
				// Login, sending and warning state for a new user starts at zero, blank or "N".
				_insert.AddInt("LastIP",0);
				_insert.AddString("Password","");
				_insert.AddInt("LastConnectTime",0);
				_insert.AddInt("LastSend",0);
				_insert.AddInt("MessagesSent",0);
				_insert.AddInt("BytesSent",0);
				_insert.AddBit("OverlimitWarningSent","N");

					//check in case an old version does not support it
				_useInternalScan=false;
				// The scan flag is the last, optional field and is enabled only when its first
				// character is 'Y'; an empty field throws here and is reported as a Nak.
				if (f<Fields.Length)
					_useInternalScan=Fields[f++][0]=='Y';

				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch (Exception e)
			{
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql)
		{
			// A user name equal to an existing alias in the same domain is refused with an
			// Integrity Nak, and nothing is inserted.
			long aliasCount=(int)DBPool.ExecuteScalar(sql,"SELECT COUNT(*) FROM UserAlias WHERE Alias={0} AND DomainID={1}",_userName,_domainID);
			if (aliasCount==0)
			{
				try
				{
					bool warn=false;
					if (_useInternalScan)
					{
						// Column 1 of GetUserStats is compared with DataMax.NumUserVirus, where -1
						// means no limit; with a limit of 50 and a count of 50, warn is set and
						// the scan is turned off.
						SqlDataReader rdr=DBPool.ExecuteSingle(sql,"EXECUTE GetUserStats");
						if (rdr.Read())
						{
							int vcount=rdr.GetInt32(1);
							if (DataMax.NumUserVirus!=-1 && vcount>=DataMax.NumUserVirus)
							{
								warn=true;
								_useInternalScan=false;
							}
						}
						else
							_useInternalScan=false;
						rdr.Close();
					}
					// The scan bit is added only here, after the limit check has had its chance to
					// clear it.
					_insert.AddBit("UseInternalScan",_useInternalScan ? "Y":"N");
					// SELECT @@IDENTITY runs in the same batch as the insert and returns the new
					// ID as a decimal, which is then narrowed to int.
					int id=(int)(Decimal)DBPool.ExecuteScalar(sql,"INSERT INTO Users "+_insert.Names+" VALUES "+_insert.Values+" SELECT @@IDENTITY");
					
					// Warn still carries the new ID: the user was created, but the requested
					// internal scan was turned off by the limit.
					if (warn)
						Warn(id);
					else
						Ack(id);
				}
				catch (SqlException sqlE)
				{
					if (sqlE.Number==(int)SqlError.DuplicateKeyRow) //UNIQUE constraint error
						Nak(Error.Integrity);
					else
						Nak(Error.InternalSystem);
				}
			}
			else
				Nak(Error.Integrity);
			
			EndCommand();
		}
	}
}
