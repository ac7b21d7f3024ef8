/*
 * Lists the rules of the user whose ID is in field 0, one '+' reply record per rule with its tests
 * and actions. The layout matches the system rule listing, but the data comes from the UserRule
 * tables.
 */
using System;
using System.Configuration.Install;
using System.Collections;
using System.ServiceProcess;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdAllUserRules : NormalCommand
	{
		private int _userID;

		protected override UserCommand Clone()
		{
			return new CmdAllUserRules();
		}

		public override void Execute()
		{
			try
			{
				_userID = GetInt(0);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception x)
			{
				Nak(x.Message);
				EndCommand();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			SqlCommand cmd = new SqlCommand("SELECT Sequence, Name, Enable FROM UserRule WHERE UserID=" + _userID.ToString(), sql);
			SqlDataReader reader = cmd.ExecuteReader();
			// Rules are collected and their reader is closed first, so the connection has no open
			// reader when each per-rule query starts.
			ArrayList al = new ArrayList();
			while(reader.Read())
			{
				al.Add(new Rule(reader.GetInt32(0), reader.GetString(1), reader.GetBoolean(2)));
			} 
			reader.Close();

			foreach(Rule R in al)
			{
				FieldBuilder fb = new FieldBuilder('+');
				fb += R.Name;
				fb += R.Sequence;
				fb += R.Enable ? "Y" : "N";
				// Tests and actions are selected by both Sequence and UserID, so a sequence number
				// only identifies a rule within one user.
				cmd = new SqlCommand("SELECT TestItem, Header, TestType, TestValue FROM UserRuleTest WHERE Sequence=" + R.Sequence.ToString() + " AND UserID=" + _userID.ToString(), sql);
				reader = cmd.ExecuteReader();
				while(reader.Read())
				{
					fb += reader.GetByte(0);
					fb += DBPool.GetNullString(reader, 1);
					fb += reader.GetByte(2);
					fb += DBPool.GetNullString(reader, 3);
				}
				reader.Close();
				// This 0 field closes the test group, and another 0 after the action loop closes
				// the action group.
				fb += 0;

				cmd = new SqlCommand("SELECT ActionType, ActionData, ReplyAddress, ReplyName, ReplySubject FROM UserRuleAction where Sequence=" + R.Sequence.ToString() + " AND UserID=" + _userID.ToString(), sql);
				reader = cmd.ExecuteReader();
				while(reader.Read())
				{
					fb += reader.GetByte(0);
					// Action columns are appended as raw reader values, so a NULL column reaches
					// FieldBuilder as DBNull instead of going through GetNullString.
					fb += reader[1];
					fb += reader[2];
					fb += reader[3];
					fb += reader[4];
				}
				reader.Close();
				fb += 0;

				TagReply(fb);
			}

			Ack();
			EndCommand();
		}

		class Rule
		{
			public int Sequence;
			public string Name;
			public bool Enable;

			public Rule(int seq, string name, bool en)
			{
				Name = name;
				Sequence = seq;
				Enable = en;
			}
		}
	}
}
