/*
 * After ValidPass succeeds, sends the system, domain and user rules for one user as one tagged
 * reply per rule. It then acks and closes the connection once flushed. Each rule merges rows from
 * two result sets of a stored procedure, matched by sequence number.
 */
using System;
using System.Data.SqlClient;
using System.Collections;

namespace DataMaxNet.Commands {
	internal class CmdUserRules : QuickCommand {
		private string _password;
		private int _userID;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdUserRules();
		}

		public override void Execute() {
			try {
				_password = GetStringNonBlank(0);
				_userID = GetInt(1);

				DBPool.QueueWork(new DBPool.DataOperation(this.Process));
			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		/// <summary>
		/// One outgoing reply per sequence number, prefixed S, D or U.
		/// </summary>
		private class Rule {
			public int Sequence;
			public FieldBuilder dat;

			public Rule(int seq, string type) {
				Sequence = seq;
				dat = new FieldBuilder('+');
				dat += type;
			}
		}

		private void SpewRules(SqlConnection sql, string prefix, string cmd) {
			SqlDataReader rdr = DBPool.Execute(sql, cmd);

			ArrayList A = new ArrayList();
			int sequence = 0;
			Rule cur = null;

			while (rdr.Read()) {
				int seq;
				seq = rdr.GetInt32(0);

				// Consecutive rows with equal sequence share one Rule, so rows must arrive ordered
				// by sequence for each rule to be a single reply.
				if (seq != sequence) {
					sequence = seq;
					cur = new Rule(sequence, prefix);
					A.Add(cur);
				}

				int ty;

				ty = rdr.GetByte(1);

				// Type 5 is sent as '5:' plus column 2's text; other types send only the number.
				if (ty == 5)
					cur.dat += ty.ToString() + ":" + DBPool.GetNullString(rdr, 2);
				else
					cur.dat += ty;
				cur.dat += rdr.GetByte(3);
				cur.dat += DBPool.GetNullString(rdr, 4);
			}


			rdr.NextResult();
			sequence = 0;
			cur = null;

			int x = 0;

			// This 0 separates first-set fields from second-set fields, and the later 0 closes
			// each rule before it is sent.
			foreach (Rule r in A) {
				r.dat += 0;
			}

			while (rdr.Read()) {
				int seq = rdr.GetInt32(0);
				// x only moves forward, so second-set rows must also be ordered by sequence. A row
				// matching no rule joins the next higher one, and a row past the last rule ends
				// the loop.
				for (; x < A.Count && seq > ((Rule)A[x]).Sequence; x++) ;

				if (x >= A.Count)
					break;

				cur = (Rule)A[x];

				cur.dat += rdr.GetByte(1);
				cur.dat += DBPool.GetNullString(rdr, 2);
				cur.dat += DBPool.GetNullString(rdr, 3);
				cur.dat += DBPool.GetNullString(rdr, 4);
				cur.dat += DBPool.GetNullString(rdr, 5);
			}

			rdr.Close();

			foreach (Rule r in A) {
				r.dat += 0;
				TagReply(r.dat);
			}
		}

		private void Process(SqlConnection sql) {
			if (!ValidPass(sql, _password))
				return;

			SqlDataReader rdr;
			int domainID;

			rdr = DBPool.ExecuteSingle(sql, "SELECT DomainID from Users WHERE ID={0}", _userID);
			// An unknown user acks and marks the connection to drop once flushed, without sending
			// rules.
			if (!rdr.Read()) {
				rdr.Close();
				Parent.DisconnectWhenFlushed = true;
				Ack();
				return;
			} else {
				domainID = rdr.GetInt32(0);
				rdr.Close();
			}

			SpewRules(sql, "S", "EXECUTE AllSystemRules");
			SpewRules(sql, "D", "EXECUTE SpecificDomainRules " + domainID);
			SpewRules(sql, "U", "EXECUTE SpecificUserRules " + _userID);

			Ack();
			Parent.FlushClose();
			EndCommand();
		}
		#endregion
	}
}
