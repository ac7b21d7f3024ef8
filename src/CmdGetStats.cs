using System;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdGetStats.
	/// </summary>
	internal class CmdGetStats : NormalCommand {
		protected override UserCommand Clone() {
			return new CmdGetStats();
		}

		/// <summary>
		/// Replies with exactly count rows of seven totals, newest slot first, skipping the first
		/// offset slots and padding with zero rows when statistics run out.
		/// </summary>
		public override void Execute() {
			int minutesReq, offset, count;
			try {
				minutesReq = GetInt(0);
				offset = GetInt(1);
				count = GetInt(2);
			} catch (Exception x) {
				Nak(x.Message);
				EndCommand();
				return;
			}
			int xfers = 0;
			int timeSlot = DataMax.UnixTime();
			int i = 0;
			lock (_Statistics) {
				while(i < _Statistics.Count && xfers < offset + count) {
					uint connectsSMTP = 0;
					uint connectsPOP = 0;
					uint connectsIMAP = 0;
					uint failuresPOP = 0;
					uint failuresIMAP = 0;
					uint messages = 0;
					ulong bytes = 0;
					// Each slot spans minutesReq * 60 seconds back; with minutesReq 1 and now
					// 1000, the first slot holds entries newer than 940.
					timeSlot -= minutesReq * 60;
					// Relies on _Statistics being ordered newest first, so one pass with i groups
					// every entry into exactly one slot.
					while (i < _Statistics.Count && ((Usage)_Statistics[i])._timeSegment > timeSlot) {
						Usage usage = (Usage)_Statistics[i];
						connectsSMTP += usage._SMTPConnect;
						connectsPOP += usage._POPConnect;
						connectsIMAP += usage._IMAPConnect;
						failuresPOP += usage._POPFailures;
						failuresIMAP += usage._IMAPFailures;
						messages += usage._SMTPMessages;
						bytes += usage._SMTPBytes;
						++i;
					}
					// Slots before offset are still summed so i advances past their entries, but
					// no row is sent for them.
					if (xfers++ >= offset) {
						FieldBuilder fb = new FieldBuilder('+');
						fb += connectsSMTP;
						fb += connectsPOP;
						fb += connectsIMAP;
						fb += failuresPOP;
						fb += failuresIMAP;
						fb += messages;
						fb += bytes;
						TagReply(fb);
					}
				}
			}
			// Rows that could not be filled from statistics are sent as zeros so the client always
			// gets count rows; xfers becomes the number of rows sent.
			xfers = Math.Max(xfers - offset, 0);
			while (xfers++ < count) {
				FieldBuilder fb = new FieldBuilder('+');
				for (int j = 0; j < 7; ++j) {
					fb += 0;
				}
				TagReply(fb);
			}
			Ack();
			EndCommand();
		}
	}
}
