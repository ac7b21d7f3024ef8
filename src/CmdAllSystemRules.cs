/*
 * Lists every system rule with its tests and actions as one '+' reply record per rule, then
 * acknowledges and ends the command. Execute only queues Process on DBPool, and Process runs the
 * queries on the connection it is given.
 */
using System.Configuration.Install;
using System.Collections;
using System.ServiceProcess;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdAllSystemRules : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAllSystemRules();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			System.Data.SqlClient.SqlDataReader reader = DBPool.Execute(sql, "SELECT Sequence, Name, Enable FROM SystemRule");
			// All rule rows are collected here and the reader is closed before the per-rule
			// queries run, because an ADO.NET connection normally allows only one open data reader
			// at a time.
			ArrayList al = new ArrayList();
			while(reader.Read())
			{
				al.Add(new Rule(reader.GetInt32(0), DBPool.GetNullString(reader, 1), reader.GetBoolean(2)));
			} 
			reader.Close();

			foreach(Rule R in al)
			{
				// Record layout is Name, Sequence, Y or N, four fields per test, a 0, five fields
				// per action, then a 0. For example, two tests and one action give 3 + 8 + 1 + 5 +
				// 1 = 18 fields.
				FieldBuilder fb = new FieldBuilder('+');
				fb += R.Name;
				fb += R.Sequence;
				fb += R.Enable ? "Y" : "N";
				reader = DBPool.Execute(sql, "SELECT TestItem, HeaderName, TestType, TestValue FROM SystemRuleTest WHERE Sequence={0}", R.Sequence);
				while(reader.Read())
				{
					fb += reader.GetByte(0);
					fb += DBPool.GetNullString(reader, 1);
					fb += reader.GetByte(2);
					fb += DBPool.GetNullString(reader, 3);
				}
				reader.Close();
				fb += 0;

				reader = DBPool.Execute(sql, "SELECT ActionType, ActionData, ReplyAddress, ReplyName, ReplySubject FROM SystemRuleAction WHERE Sequence={0}", R.Sequence);
				while(reader.Read())
				{
					fb += reader.GetByte(0);
					fb += DBPool.GetNullString(reader, 1);
					fb += DBPool.GetNullString(reader, 2);
					fb += DBPool.GetNullString(reader, 3);
					fb += DBPool.GetNullString(reader, 4);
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
