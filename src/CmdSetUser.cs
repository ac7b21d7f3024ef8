/*
 * Updates one Users row from a positional list of fields. Execute parses the ID, then the columns
 * at indices 1 to 16. After those come optional auto-respond fields and a scan flag, which take
 * defaults when the request is shorter. Process may force internal scanning off based on the
 * GetUserStats count, writes the row, and answers with Warn when scanning was forced off, or Ack
 * otherwise.
 */
using System;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Configuration.Install;

namespace DataMaxNet.Commands {
	internal class CmdSetUser : NormalCommand {
		private UpdateBuilder _update;
		private int _userID;
		private bool _useInternalScan;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdSetUser();
		}

		public override void Execute() {
			try {
				_update = new UpdateBuilder();

				int i = 0;
				_userID = int.Parse(Fields[i++]);
				_update.AddStringNonBlank("UserName", Fields[i++]);
				_update.AddString("FirstName", Fields[i++]);
				_update.AddString("LastName", Fields[i++]);
				_update.AddInt("Type", Fields[i++]);
				_update.AddInt("DiskLimit", Fields[i++]);
				_update.AddBit("RemoteAdminFlag", Fields[i++]);
				_update.AddBit("DiscardMailFlag", Fields[i++]);
				_update.AddBit("ForwardMailFlag", Fields[i++]);
				_update.AddBit("OverrideAuthFlag", Fields[i++]);
				_update.AddBit("OverrideSendLimit", Fields[i++]);
				_update.AddInt("SendLimitMessages", Fields[i++]);
				_update.AddInt("SendLimitBytes", Fields[i++]);
				_update.AddInt("HousekeepingType", Fields[i++]);
				_update.AddInt("HousekeepingThresh", Fields[i++]);
				_update.AddBit("SystemAdmin", Fields[i++]);
				_update.AddInt("MessageByteLimit", Fields[i++]);

				// From index 17 on, i advances only past fields that are present, so a 17-field
				// request stores N and empty strings for the auto-respond columns.
				_update.AddBit("EnableAutoRespond", (i < Fields.Length) ? Fields[i++] : "N");
				_update.AddString("RespondName", (i < Fields.Length) ? Fields[i++] : "");
				_update.AddString("RespondAddress", (i < Fields.Length) ? Fields[i++] : "");
				_update.AddString("RespondSubject", (i < Fields.Length) ? Fields[i++] : "");
				_update.AddString("RespondBody", (i < Fields.Length) ? Fields[i++] : "");

				_useInternalScan = false;
				if (i < Fields.Length) {
					// Only a leading 'Y' enables scanning; an empty field here throws and naks.
					_useInternalScan = (Fields[i++][0] == 'Y');
				}

				DBPool.QueueWork(new DBPool.DataOperation(this.Process));
			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql) {
			bool forceScanOFF = false;

			try {
				SqlCommand cmd;
				// The second column of GetUserStats is the box count. If NumUserVirus is not -1
				// and the count has reached it, scanning is turned off and Warn is sent: with a
				// limit of 10 and 10 boxes, the result is off plus Warn. With no stats row,
				// scanning is turned off without a warning.
				if (_useInternalScan) {
					cmd = new SqlCommand("EXECUTE GetUserStats", sql);
					SqlDataReader reader = cmd.ExecuteReader();
					if (reader.Read()) {
						int numBoxes = reader.GetInt32(1);
						if (DataMax.NumUserVirus != -1 && numBoxes >= DataMax.NumUserVirus) {
							forceScanOFF = true;
							_useInternalScan = false;
						}
					} else {
						_useInternalScan = false;
					}
					reader.Close();
				}
				// UseInternalScan is added only now, so the stored value reflects any forced
				// change.
				_update.AddBit("UseInternalScan", _useInternalScan ? "Y" : "N");

				cmd = new SqlCommand("UPDATE Users SET " + _update + " WHERE ID=" + _userID.ToString(), sql);
				cmd.ExecuteNonQuery();
			} catch (SqlException) {
				Nak(Error.InternalSystem);
				EndCommand();
				return;
			}

			if (forceScanOFF) {
				Warn();
			} else {
				Ack();
			}

			EndCommand();
		}
		#endregion
	}
}
