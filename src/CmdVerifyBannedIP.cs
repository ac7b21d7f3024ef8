/*
 * Decides the access flags for an incoming SMTP connection from its remote IP. It checks Blocks
 * rows for the local IP first, then GlobalBlocks, and replies with a Z record of the six flags
 * from the first match. If neither table matches, a remote IP with exactly one Connections row
 * gets fixed flags; any other count naks NotFound.
 */
using System;
using System.Configuration.Install;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.ServiceProcess;

namespace DataMaxNet.Commands {
	internal class CmdVerifyBannedIP : NormalCommand {
		private int _domainID;
		private int _remote;
		private int _local;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdVerifyBannedIP();
		}

		public override void Execute() {
			try {
				_domainID = GetInt(0);
				_remote = GetIP(1);
				_local = GetIP(2);

				DBPool.QueueWork(new DBPool.DataOperation(this.Process));
			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql) {
			int ip;
			int q1, q2, q3, q4;

			ip = _remote;
			// Splits the IP into octets starting from the lowest byte, so 0x04030201 gives q1=1,
			// q2=2, q3=3, q4=4. Masking with 255 keeps each octet exact even when the shift
			// carries sign bits.
			q1 = ip & 255; ip >>= 8;
			q2 = ip & 255; ip >>= 8;
			q3 = ip & 255; ip >>= 8;
			q4 = ip & 255;
			// Every request counts as an SMTP connect, whatever the lookup finds.
			lock (_Statistics)
				CurrentStats._SMTPConnect++;

			// A row matches when each octet lies within its Lo to Hi columns.
			SqlDataReader addr = DBPool.ExecuteSingle(sql, "SELECT Banned, NoOpenRelayCheck, AllowRelay, LocalOnly, KnownIP, NoAuth "
				+ "FROM Blocks WHERE IP={0} AND IP1Lo<={1} AND IP1Hi>={1} AND IP2Lo<={2} AND IP2Hi>={2} AND IP3Lo<={3} AND IP3Hi>={3} AND IP4Lo<={4} AND IP4Hi>={4}",
				_local, q1, q2, q3, q4);

			if (addr.Read()) {
				FieldBuilder fb = new FieldBuilder('Z');

				for (int x = 0; x < 6; x++) {
					fb += addr[x];
				}

				addr.Close();
				TagReply(fb);
				EndCommand();
				return;
			}

			addr.Close();

			addr = DBPool.ExecuteSingle(sql, "SELECT Banned, NoOpenRelayCheck, AllowRelay, LocalOnly, KnownIP, NoAuth "
				+ "FROM GlobalBlocks WHERE IP1Lo<={0} AND IP1Hi>={0} AND IP2Lo<={1} AND IP2Hi>={1} AND IP3Lo<={2} AND IP3Hi>={2} AND IP4Lo<={3} AND IP4Hi>={3}",
				q1, q2, q3, q4);

			if (addr.Read()) {
				FieldBuilder fb = new FieldBuilder('Z');

				for (int x = 0; x < 6; x++) {
					fb += addr[x];
				}

				addr.Close();
				TagReply(fb);
				EndCommand();
				return;
			}

			addr.Close();

			int c = (int)DBPool.ExecuteScalar(sql, "SELECT COUNT(*) FROM Connections WHERE IP={0}", _remote);

			// The reply fields are N, Y, Y, N, Y, Y, in the same order as the six columns selected
			// above.
			if (c == 1) {
				FieldBuilder fb = new FieldBuilder('Z');
				fb += "N";
				fb += "Y";
				fb += "Y";
				fb += "N";
				fb += "Y";
				fb += "Y";
				TagReply(fb);
			} else
				Nak(Error.NotFound);

			EndCommand();
		}
		#endregion
	}
}
