/*
 * Reads the settings row from MailMaxSettings and turns it into one reply record. Execute hands
 * Process to the database pool. Process builds the record with prefix 'Y', sends it with TagReply,
 * or naks when the table yields no row, and then ends the command. GetSystemFields is public and
 * static and takes its prefix as a parameter, so the same field layout can be built with another
 * reply character on any open connection.
 */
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

		public override void Execute() {
			// Execute returns at once. The reply and EndCommand come later, when the pool runs
			// Process with a connection.
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}
		/// <summary>
		/// Get system settings from the database
		/// </summary>
		/// <param name="prefix">The reply character desired ('Y'/'X')</param>
		public static FieldBuilder GetSystemFields(char prefix,  SqlConnection sql) {
			// Each ordinal used below is the column's position in this SELECT list, so inserting
			// or removing a column shifts every later read and every later field of the reply.
			SqlCommand cmd = new SqlCommand("SELECT ClusterName, DNSOverride, Imap4Port, SmtpPort, Pop3Port, RequireLocalEmailOnly, SMTPAuth, PopBeforeSend, RemoteAdminFlag, HouseKeepingType, HouseKeepingThresh, TimeToLive, EnableOpenRelayCheck, MaxQueSessions, MaxRetrySessions, QueMaxTimeout, MinutesToRetry, NumberOfRetries, HoursToRetry, LongRetries, MaxHops, QueDirectory, DataMaxTimeout, MailMaxTimeout, IMAPMaxTimeout, PopMaxTimeout,QueMaxTimeout, QuemaxDNSTimeout, MailMaxDNSTimeout,BounceToPostmaster,SmartHosting,SmartHostAddress,VRFYPermitted,PopMaxLogFlags,PopMaxLogRate,SMTPMaxLogFlags,SMTPMaxLogRate,IMAPMaxLogFlags,IMAPMaxLogRate,QueueMaxLogFlags,QueueMaxLogRate,SessionMessageLimit,SessionByteLimit,OverlimitNotice,Overlimit,BlankPasswordSetting, ClearTextPasswords,UseReverseDNS,ValidateFromDomain,VirusScanEnabled,VirusScanner,MessageByteLimit,UseInternalScan,VirusAction,VirusAlertAddress,VirusQuarantineAddress,TarPit,TarPitMinutes,TarPitTrigger,VirusFlags,NamespaceSupport,RecursionDepth,SpamTrapBan SMTPAuth FROM MailMaxSettings", sql);
			// Reading this reader and the reads below can throw InvalidCastException or
			// SqlException. No catch is set up here, so such an exception leaves this method.
			SqlDataReader rdr = cmd.ExecuteReader();
			FieldBuilder fb;
			// Only the first row is read. An empty table gives null, which Process reports as an
			// internal error.
			if (rdr.Read()) {
                fb = new FieldBuilder(prefix);
                fb += DBPool.GetNullString(rdr, 0);
				// Bit columns reach the client as the strings "Y" or "N", not as numbers.
				fb += (rdr.GetBoolean(1) ? "Y" : "N");
				fb += rdr.GetInt32(2);
				fb += rdr.GetInt32(3);
				fb += rdr.GetInt32(4);
				fb += (rdr.GetBoolean(5) ? "Y" : "N");
				// GetByte and GetInt32 are chosen column by column. SqlDataReader's typed getters
				// do not convert, so each getter must match the column's SQL type or the read
				// throws.
				fb += rdr.GetByte(6);
				fb += (rdr.GetBoolean(7) ? "Y" : "N");
				fb += (rdr.GetBoolean(8) ? "Y" : "N");
				fb += rdr.GetByte(9);
				fb += rdr.GetInt32(10);
				fb += rdr.GetInt32(11);
				fb += (rdr.GetBoolean(12) ? "Y" : "N");
				fb += rdr.GetInt32(13);
				fb += rdr.GetInt32(14);
				fb += rdr.GetInt32(15);
				fb += rdr.GetInt32(16);
				fb += rdr.GetInt32(17);
				fb += rdr.GetInt32(18);
				fb += rdr.GetInt32(19);
				fb += rdr.GetInt32(20);
				// This column is read through the untyped indexer, so FieldBuilder receives it as
				// an object rather than through a typed getter.
				fb += rdr[21];
				fb += rdr.GetInt32(22);
				fb += rdr.GetInt32(23);
				fb += rdr.GetInt32(24);
				fb += rdr.GetInt32(25);
				fb += rdr.GetInt32(26);
				fb += rdr.GetInt32(27);
				fb += rdr.GetInt32(28);
				fb += (rdr.GetBoolean(29) ? "Y" : "N");
				fb += rdr.GetByte(30);
				fb += rdr[31];
				fb += (rdr.GetBoolean(32) ? "Y" : "N");
				fb += rdr.GetInt32(33);
				fb += rdr.GetByte(34);
				fb += rdr.GetInt32(35);
				fb += rdr.GetByte(36);
				fb += rdr.GetInt32(37);
				fb += rdr.GetByte(38);
				fb += rdr.GetInt32(39);
				fb += rdr.GetByte(40);
                fb += rdr.GetInt32(41);
                fb += rdr.GetInt32(42);
				fb += rdr.GetByte(43);
				fb += rdr.GetInt32(44);
				fb += rdr.GetByte(45);
				fb += (rdr.GetBoolean(46) ? "Y" : "N");
				fb += (rdr.GetBoolean(47) ? "Y" : "N");
                fb += (rdr.GetBoolean(48) ? "Y" : "N");
                fb += (rdr.GetBoolean(49) ? "Y" : "N");
                fb += rdr[50];
                fb += rdr.GetInt32(51);
                fb += (rdr.GetBoolean(52) ? "Y" : "N");
                fb += rdr.GetInt32(53);
                fb += rdr[54];
                fb += rdr[55];
                fb += (rdr.GetBoolean(56) ? "Y" : "N");
                fb += rdr.GetInt32(57);
                fb += rdr.GetInt32(58);
                fb += rdr.GetInt32(59);
                fb += rdr.GetByte(60);
                fb += rdr.GetByte(61);
                // This field is not a query column. It sits between columns 61 and 62, so the
                // record's second-to-last field is this process value and its last field is column
                // 62.
                fb += DataMax.VirusCheckType;
                fb += (rdr.GetBoolean(62) ? "Y" : "N");
            } else fb = null;
			// The reader is closed before returning so the same connection can run another
			// command.
			rdr.Close();
			return fb;
		}

		/// <summary>
		/// The DB work function
		/// </summary>
		private void Process(SqlConnection sql) {
			// A null result means the settings query found no row.
			FieldBuilder fb = GetSystemFields('Y', sql);
			if (fb == null) {
				Nak(Error.InternalSystem);
			} else {
				TagReply(fb);
			}
			EndCommand();
		}
	}
}
