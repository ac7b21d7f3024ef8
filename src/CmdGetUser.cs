/*
 * Returns one user's row from Users as a single 'Y' record, keyed by the integer in field 0. A bad
 * ID field naks at once. Otherwise the lookup runs on the database pool and ends with either the
 * record or Error.NotFound.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdGetUser.
	/// </summary>
	internal class CmdGetUser : NormalCommand {
		/// <summary>
		/// Set in Execute before queuing, so Process has it when it runs on the pool.
		/// </summary>
		private int _userID;

		protected override UserCommand Clone() {
			return new CmdGetUser();
		}

		public override void Execute() {
			try {
				_userID = GetInt(0);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			} catch(Exception x) {
				Nak(x.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql) {
			// The ID is appended from an int, so only its decimal digits reach the SQL text.
			SqlCommand cmd = new SqlCommand("SELECT ID, UserName, FirstName, LastName, Type, DiskLimit, RemoteAdminFlag,"
				+ "DiscardMailFlag, ForwardMailFlag, OverrideAuthFlag, OverrideSendLimit,"
				+ "SendLimitMessages, SendLimitBytes, HousekeepingType, HousekeepingThresh,"
				+ "LastIP, LastConnectTime, LastSend, MessagesSent, BytesSent, SystemAdmin,"
				+ "MessageByteLimit, EnableAutoRespond, RespondName, RespondAddress,"
				+ "RespondSubject, RespondBody, UseInternalScan from Users where ID=" + _userID.ToString(), sql);
			SqlDataReader rdr =cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
			if (rdr.Read()) {
				FieldBuilder fb = new FieldBuilder('Y');
				int i = 0;
				// Columns 0 to 14 (ID through HousekeepingThresh) are appended as they are.
				for (; i < 15; ++i) {
					fb += rdr[i];
				}
				// Column 15, LastIP, goes through AddIP instead of plain appending. The
				// post-increment moves i to 16 for the next loop.
				fb.AddIP(rdr[i++]);
				// Every column from LastConnectTime to the end of the SELECT is appended. A column
				// added after LastIP lands here without changes to the loop.
				for (; i < rdr.FieldCount; ++i) {
					fb += rdr[i];
				}
				TagReply(fb);
			} else {
				Nak(Error.NotFound);
			}
			rdr.Close();
			EndCommand();
		}
	}
}
