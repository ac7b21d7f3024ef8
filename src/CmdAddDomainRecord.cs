/*
 * Creates a domain record. Execute copies 22 fields, in fixed order, into an InsertBuilder, plus
 * an optional trailing flag that asks for internal virus scanning, and then queues Process. When
 * scanning was asked for, Process checks the domain count against DataMax.NumDomainVirus. It then
 * inserts the Domains row and reads back the new identity. If a smart host address was given, it
 * clears that address when it names a local domain. The reply carries the new domain ID, sent as a
 * warning when the scan limit was reached.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddDomainRecord : CmdDomainBase
	{
		InsertBuilder _insert;
		bool _useInternalScan;
		int _smartHosting;
		string _smartHostAddress;

		protected override UserCommand Clone()
		{
			return new CmdAddDomainRecord();
		}

		public override void Execute()
		{
			try
			{
				_insert = new InsertBuilder();
				int i = 0;

				_insert.AddStringNonBlank("DomainName", Fields[i++]);
				_insert.AddStringNonBlank("Dir", Fields[i++]);
				_insert.AddInt("AccountLimit", Fields[i++]);
				_insert.AddInt("DomainType", Fields[i++]);
				_insert.AddString("DeliveryAddress", Fields[i++]);
				// GetInt is called before i advances, so field 5 is parsed as an int here and also
				// added to the insert on the next line.
				_smartHosting = GetInt(i);
				_insert.AddInt("SmartHosting", Fields[i++]);
				_smartHostAddress = Fields[i];
				_insert.AddString("SmartHostAddress", Fields[i++]);
				_insert.AddInt("DefaultDiskLimit", Fields[i++]);
				_insert.AddInt("SendLimitMessages", Fields[i++]);
				_insert.AddInt("SendLimitBytes", Fields[i++]);
				_insert.AddBit("DisableSMTPFlag", Fields[i++]);
				_insert.AddBit("DisablePop3Flag", Fields[i++]);
				_insert.AddBit("DisableImap4Flag", Fields[i++]);
				_insert.AddInt("HousekeepingType", Fields[i++]);
				_insert.AddInt("HousekeepingThresh", Fields[i++]);
				_insert.AddInt("CatchAll", Fields[i++]);
				_insert.AddInt("OverlimitNotice", Fields[i++]);
				_insert.AddInt("Overlimit", Fields[i++]);
				_insert.AddInt("BlankPasswordSetting", Fields[i++]);
				_insert.AddInt("BackupPriority", Fields[i++]);
				_insert.AddInt("MessageByteLimit", Fields[i++]);
				_insert.AddInt("MonitorID", Fields[i++]);

				_useInternalScan = false;
				// The scan flag is optional. With only 22 fields it stays false, and otherwise
				// only a leading 'Y' turns it on. An empty field 22 throws, and the catch reports
				// that through Nak.
				if(i < Fields.Length)
					_useInternalScan = Fields[i++][0] == 'Y';

				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception e)
			{
				Nak(e.Message);
				EndCommand();
			}
		}

		void Process(SqlConnection sql)
		{
			bool exceedsVirusScanLimit = false;
			try
			{
				if(_useInternalScan)
				{
					SqlCommand sc = new SqlCommand("EXECUTE GetUserStats", sql);
					SqlDataReader r = sc.ExecuteReader();
					if(r.Read())
					{
						int domainCount = r.GetInt32(3);
						// Column 3 of GetUserStats is used as the domain count, and a limit of -1
						// means no limit. For example, with a limit of 5 and 5 existing domains,
						// scanning is switched off and the reply becomes a warning.
						if(DataMax.NumDomainVirus != -1 && domainCount >= DataMax.NumDomainVirus)
						{
							exceedsVirusScanLimit = true;
							_useInternalScan = false;
						}
					}
					else
						_useInternalScan = false;
					r.Close();
				}
				// The scan bit is added only here because its final value depends on the limit
				// check above.
				_insert.AddBit("UseInternalScan", (_useInternalScan ? "Y" : "N"));
				// The insert and SELECT @@IDENTITY run as one batch. The identity comes back as a
				// decimal and is narrowed to int.
				int domainID = (int)((decimal)DBPool.ExecuteScalar(sql, "INSERT INTO Domains " + _insert.Names + " VALUES " + _insert.Values + " SELECT @@IDENTITY"));
				// This runs after the insert because clearing the smart host needs the new row's
				// ID.
				if(_smartHostAddress.Length > 0)
					ClearSmartHostIfLocal(sql, _smartHostAddress, domainID);
				if(exceedsVirusScanLimit)
					Warn(domainID);
				else
					Ack(domainID);
			}
			catch(SqlException se)
			{
				if(se.Number == (int)SqlError.DuplicateKeyRow)
				{
					Nak(Error.Integrity);
				}
				else
					Nak(Error.InternalSystem);
			}

			EndCommand();
		}
	}
}
