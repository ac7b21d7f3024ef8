/*
 * Rewrites the system-wide MailMaxSettings from a positional list of fields and sends the
 * refreshed settings to the service connections. Execute maps each field index to a column through
 * UpdateBuilder and supplies defaults for trailing fields that a shorter request leaves out. It
 * then queues Process on the database pool. Process runs the UPDATE and naks on SqlException.
 * Otherwise it queues a settings record from CmdGetSystemInfo.GetSystemFields to each connection
 * before acking.
 */
using System;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Collections;
using System.Configuration.Install;

namespace DataMaxNet.Commands {
	internal class CmdSetSystemInfo : NormalCommand {
		/// <summary>
		/// SET list built in Execute and read by Process.
		/// </summary>
		private UpdateBuilder _update;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdSetSystemInfo();
		}

		public override void Execute() {
			try {
				_update = new UpdateBuilder();

				// Positions are fixed: index n always feeds the column on its line, so reordering
				// these calls changes which column receives which value.
				_update.AddString("ClusterName", Fields[0]);
				_update.AddBit("DNSOverride", Fields[1]);
				_update.AddInt("Imap4Port", Fields[2]);
				_update.AddInt("SmtpPort", Fields[3]);
				_update.AddInt("Pop3Port", Fields[4]);
				_update.AddBit("RequireLocalEmailOnly", Fields[5]);
				_update.AddInt("SMTPAuth", Fields[6]);
				_update.AddBit("PopBeforeSend", Fields[7]);
				_update.AddBit("RemoteAdminFlag", Fields[8]);

				_update.AddInt("HouseKeepingType", Fields[9]);
				_update.AddInt("HouseKeepingThresh", Fields[10]);
				_update.AddInt("TimeToLive", Fields[11]);
				_update.AddBit("EnableOpenRelayCheck", Fields[12]);
				_update.AddInt("MaxQueSessions", Fields[13]);
				_update.AddInt("MaxRetrySessions", Fields[14]);
				_update.AddInt("QueMaxTimeout", Fields[15]);
				_update.AddInt("MinutesToRetry", Fields[16]);
				_update.AddInt("NumberOfRetries", Fields[17]);
				_update.AddInt("HoursToRetry", Fields[18]);
				_update.AddInt("LongRetries", Fields[19]);
				_update.AddInt("MaxHops", Fields[20]);
				_update.AddStringNonBlank("QueDirectory", Fields[21]);
				_update.AddInt("DataMaxTimeout", Fields[22]);
				_update.AddInt("MailMaxTimeout", Fields[23]);
				_update.AddInt("IMAPMaxTimeout", Fields[24]);
				_update.AddInt("PopMaxTimeout", Fields[25]);

				// Index 26 is not read; the mapping resumes at 27.
				_update.AddInt("QuemaxDNSTimeout", Fields[27]);
				_update.AddInt("MailMaxDNSTimeout", Fields[28]);
				_update.AddBit("BounceToPostmaster", Fields[29]);
				_update.AddInt("SmartHosting", Fields[30]);
				_update.AddString("SmartHostAddress", Fields[31]);
				_update.AddBit("VRFYPermitted", Fields[32]);
				_update.AddInt("PopMaxLogFlags", Fields[33]);
				_update.AddInt("PopMaxLogRate", Fields[34]);
				_update.AddInt("SMTPMaxLogFlags", Fields[35]);
				_update.AddInt("SMTPMaxLogRate", Fields[36]);
				_update.AddInt("IMAPMaxLogFlags", Fields[37]);
				_update.AddInt("IMAPMaxLogRate", Fields[38]);
				_update.AddInt("QueueMaxLogFlags", Fields[39]);
				_update.AddInt("QueueMaxLogRate", Fields[40]);
				_update.AddInt("SessionMessageLimit", Fields[41]);
				_update.AddInt("SessionByteLimit", Fields[42]);
				_update.AddInt("OverlimitNotice", Fields[43]);
				_update.AddInt("Overlimit", Fields[44]);
				_update.AddInt("BlankPasswordSetting", Fields[45]);
				_update.AddBit("ClearTextPasswords", Fields[46]);
				_update.AddBit("UseReverseDNS", Fields[47]);
				_update.AddBit("ValidateFromDomain", Fields[48]);
				_update.AddBit("VirusScanEnabled", Fields[49]);
				_update.AddString("VirusScanner", Fields[50]);
				_update.AddInt("MessageByteLimit", Fields[51]);
				// With 52 or fewer fields, each column from here through RecursionDepth gets the
				// literal shown, e.g. TarPitMinutes 10 and RecursionDepth 16. With more than 52
				// fields, indices 52 to 61 are read directly.
				_update.AddBit("UseInternalScan", Fields.Length > 52 ? Fields[52] : "N");
				_update.AddInt("VirusAction", Fields.Length > 52 ? Fields[53] : "");
				_update.AddString("VirusAlertAddress", Fields.Length > 52 ? Fields[54] : "");
				_update.AddString("VirusQuarantineAddress", Fields.Length > 52 ? Fields[55] : "");
				_update.AddBit("TarPit", Fields.Length > 52 ? Fields[56] : "N");
				_update.AddInt("TarPitMinutes", Fields.Length > 52 ? Fields[57] : "10");
				_update.AddInt("TarPitTrigger", Fields.Length > 52 ? Fields[58] : "3");
				_update.AddInt("VirusFlags", Fields.Length > 52 ? Fields[59] : "0");
				_update.AddInt("NamespaceSupport", Fields.Length > 52 ? Fields[60] : "0");
				_update.AddInt("RecursionDepth", Fields.Length > 52 ? Fields[61] : "16");
				// Index 63 is read only when at least 64 fields arrive; otherwise SpamTrapBan
				// stores N. Index 62 is not read.
				if (Fields.Length > 63)
					_update.AddBit("SpamTrapBan", Fields[63]);
				else
					_update.AddBit("SpamTrapBan", "N");
				DBPool.QueueWork(new DBPool.DataOperation(this.Process));
			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql) {
			SqlCommand sqlCommand;
			try {
				// There is no WHERE clause, so every MailMaxSettings row receives the new values.
				sqlCommand = new SqlCommand("UPDATE MailMaxSettings SET " + _update, sql);

				sqlCommand.ExecuteNonQuery();
			} catch (SqlException) {
				Nak(Error.InternalSystem);
				EndCommand();
				return;
			}

			// The record is built once, on the first connection, and reused. With no connections,
			// no query runs. A null record stops the loop, and the command still acks.
			FieldBuilder fb = null;
			foreach (UserConnection uc in DataMax.GetServiceConnections()) // send message to every connected module
            {
				if (fb == null)
					fb = CmdGetSystemInfo.GetSystemFields('R', sql);

				if (fb == null)
					break;

				uc.Queue("R" + (string)fb);
			}


			Ack();
			EndCommand();
		}
		#endregion
	}
}
