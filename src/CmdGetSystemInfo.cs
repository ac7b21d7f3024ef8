using System.Data.SqlClient;
using System.Data;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdGetSystemInfo.
	/// </summary>
	internal class CmdGetSystemInfo : NormalCommand {
		protected override UserCommand Clone() {
			return new CmdGetSystemInfo();
		}

		/// <summary>
		/// The query runs on a pooled connection; Process replies and ends the command there.
		/// </summary>
		public override void Execute() {
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}
		/// <summary>
		/// Get system settings from the database
		/// </summary>
		/// <param name="prefix">The reply character desired ('Y'/'X')</param>
		public static FieldBuilder GetSystemFields(char prefix,  SqlConnection sql) {
			// Reader ordinals below follow this column list; adding, removing or reordering a
			// column shifts every later index and the reply field order. SpamTrapBan is aliased as
			// SMTPAuth and read at ordinal 62.
			SqlCommand _cmd = new SqlCommand("SELECT ClusterName, DNSOverride, Imap4Port, SmtpPort, Pop3Port, RequireLocalEmailOnly, SMTPAuth, PopBeforeSend, RemoteAdminFlag, HouseKeepingType, HouseKeepingThresh, TimeToLive, EnableOpenRelayCheck, MaxQueSessions, MaxRetrySessions, QueMaxTimeout, MinutesToRetry, NumberOfRetries, HoursToRetry, LongRetries, MaxHops, QueDirectory, DataMaxTimeout, MailMaxTimeout, IMAPMaxTimeout, PopMaxTimeout,QueMaxTimeout, QuemaxDNSTimeout, MailMaxDNSTimeout,BounceToPostmaster,SmartHosting,SmartHostAddress,VRFYPermitted,PopMaxLogFlags,PopMaxLogRate,SMTPMaxLogFlags,SMTPMaxLogRate,IMAPMaxLogFlags,IMAPMaxLogRate,QueueMaxLogFlags,QueueMaxLogRate,SessionMessageLimit,SessionByteLimit,OverlimitNotice,Overlimit,BlankPasswordSetting, ClearTextPasswords,UseReverseDNS,ValidateFromDomain,VirusScanEnabled,VirusScanner,MessageByteLimit,UseInternalScan,VirusAction,VirusAlertAddress,VirusQuarantineAddress,TarPit,TarPitMinutes,TarPitTrigger,VirusFlags,NamespaceSupport,RecursionDepth,SpamTrapBan SMTPAuth FROM MailMaxSettings", sql);
			SqlDataReader _rdr = _cmd.ExecuteReader();
			FieldBuilder fb;
			if (_rdr.Read()) {
                fb = new FieldBuilder(prefix);
                fb += DBPool.GetNullString(_rdr, 0);
				// Bit columns go out as Y or N; the typed getters throw on a database null, so
				// those columns must hold values.
				fb += (_rdr.GetBoolean(1) ? "Y" : "N");
				fb += _rdr.GetInt32(2);
				fb += _rdr.GetInt32(3);
				fb += _rdr.GetInt32(4);
				fb += (_rdr.GetBoolean(5) ? "Y" : "N");
				fb += _rdr.GetByte(6);
				fb += (_rdr.GetBoolean(7) ? "Y" : "N");
				fb += (_rdr.GetBoolean(8) ? "Y" : "N");
				fb += _rdr.GetByte(9);
				fb += _rdr.GetInt32(10);
				fb += _rdr.GetInt32(11);
				fb += (_rdr.GetBoolean(12) ? "Y" : "N");
				fb += _rdr.GetInt32(13);
				fb += _rdr.GetInt32(14);
				fb += _rdr.GetInt32(15);
				fb += _rdr.GetInt32(16);
				fb += _rdr.GetInt32(17);
				fb += _rdr.GetInt32(18);
				fb += _rdr.GetInt32(19);
				fb += _rdr.GetInt32(20);
				// Read untyped so the value is passed on as the reader returns it.
				fb += _rdr[21];
				fb += _rdr.GetInt32(22);
				fb += _rdr.GetInt32(23);
				fb += _rdr.GetInt32(24);
				fb += _rdr.GetInt32(25);
				fb += _rdr.GetInt32(26);
				fb += _rdr.GetInt32(27);
				fb += _rdr.GetInt32(28);
				fb += (_rdr.GetBoolean(29) ? "Y" : "N");
				fb += _rdr.GetByte(30);
				fb += _rdr[31];
				fb += (_rdr.GetBoolean(32) ? "Y" : "N");
				fb += _rdr.GetInt32(33);
				fb += _rdr.GetByte(34);
				fb += _rdr.GetInt32(35);
				fb += _rdr.GetByte(36);
				fb += _rdr.GetInt32(37);
				fb += _rdr.GetByte(38);
				fb += _rdr.GetInt32(39);
				fb += _rdr.GetByte(40);
                fb += _rdr.GetInt32(41);
                fb += _rdr.GetInt32(42);
				fb += _rdr.GetByte(43);
				fb += _rdr.GetInt32(44);
				fb += _rdr.GetByte(45);
				fb += (_rdr.GetBoolean(46) ? "Y" : "N");
				fb += (_rdr.GetBoolean(47) ? "Y" : "N");
                fb += (_rdr.GetBoolean(48) ? "Y" : "N");
                fb += (_rdr.GetBoolean(49) ? "Y" : "N");
                fb += _rdr[50];
                fb += _rdr.GetInt32(51);
                fb += (_rdr.GetBoolean(52) ? "Y" : "N");
                fb += _rdr.GetInt32(53);
                fb += _rdr[54];
                fb += _rdr[55];
                fb += (_rdr.GetBoolean(56) ? "Y" : "N");
                fb += _rdr.GetInt32(57);
                fb += _rdr.GetInt32(58);
                fb += _rdr.GetInt32(59);
                fb += _rdr.GetByte(60);
                fb += _rdr.GetByte(61);
                // Not a column: inserted between ordinals 61 and 62, so the reply holds one more
                // field than the query.
                fb += DataMax.VirusCheckType;
                fb += (_rdr.GetBoolean(62) ? "Y" : "N");
            } else fb = null;
			// Closed before returning so the shared connection is free for later commands.
			_rdr.Close();
			return fb;
		}

		/// <summary>
		/// The DB work function
		/// </summary>
		private void Process(SqlConnection sql) {
			FieldBuilder fb = GetSystemFields('Y', sql);
			if (fb == null) {
				// A missing settings row is reported as an internal error rather than an empty
				// reply.
				Nak(Error.InternalSystem);
			} else {
				TagReply(fb);
			}
			EndCommand();
		}
	}
}
