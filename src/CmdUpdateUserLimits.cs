/*
 * Adds a sent batch to a user's per-day send counters and bumps the global SMTP statistics.
 * Execute parses the user ID, message count, byte count and message size. Process then reads and
 * rewrites the Users row and updates CurrentStats under a lock.
 */
using System;
using System.Configuration.Install;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.ServiceProcess;

namespace DataMaxNet.Commands {
	internal class CmdUpdateUserLimits : NormalCommand {
		private int _userID, _messages, _bytes, _thisMessage;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdUpdateUserLimits();
		}

		public override void Execute() {
			try {
				_userID = GetInt(0);
				_messages = GetInt(1);
				_bytes = GetInt(2);
				_thisMessage = GetInt(3);

				DBPool.QueueWork(new DBPool.DataOperation(this.Process));
			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql) {
			SqlDataReader rdr = DBPool.ExecuteSingle(sql, "SELECT LastSend, MessagesSent, BytesSent FROM Users WHERE ID={0}", _userID);

			if (rdr.Read()) {
				int lastsend, sent;
				int bytes;

				lastsend = rdr.GetInt32(0);
				sent = rdr.GetInt32(1);
				bytes = rdr.GetInt32(2);

				// The day number is UnixTime divided by 86400, the seconds in a day. If LastSend
				// matches today, the counts accumulate; otherwise they restart. For example, 3
				// messages stored for yesterday plus 2 now stores 2 with today's day.
				int now = DataMax.UnixTime() / 86400;
				if (now == lastsend) {
					sent += _messages;
					bytes += _bytes;
				} else {
					lastsend = now;
					sent = _messages;
					bytes = _bytes;
				}
				rdr.Close();

				DBPool.ExecuteNonQuery(sql, "UPDATE Users SET LastSend={0}, MessagesSent={1}, BytesSent={2} WHERE ID={3}",
					lastsend, sent, bytes, _userID);
			} else
				rdr.Close();

			// Statistics count even when no Users row matched, and no Ack is sent before
			// EndCommand.
			lock (_Statistics) {
				CurrentStats._SMTPMessages++;
				CurrentStats._SMTPBytes += (ulong)_thisMessage;
			}

			EndCommand();
		}
		#endregion
	}
}
