/*
 * Adds a domain rule together with its tests and actions as one SQL batch. Execute writes a
 * DomainRule insert, then one DomainRuleTest insert per test group and one DomainRuleAction insert
 * per action group. All of these rows are keyed by the same domain ID and sequence, and Process
 * runs the whole batch in a single ExecuteNonQuery.
 */
using System;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal class CmdAddDomainRule : NormalCommand
	{
		string _command;

		protected override UserCommand Clone()
		{
			return new CmdAddDomainRule();
		}

		public override void Execute()
		{

			InsertBuilder ib = new InsertBuilder();
			try
			{
				int domainID = GetInt(0);
				ib.AddInt("DomainID", domainID);
				ib.AddString("Name", Fields[1]);
				int seq = GetInt(2);
				ib.AddInt("Sequence", seq);
				int index = 3;
				// The Enable flag is optional. If field 3 starts with Y or N it is consumed;
				// otherwise Enable is set to N and field 3 is read as the first test item.
				if(Fields[3][0] == 'Y' || Fields[3][0] == 'N')
				{
					ib.AddBit("Enable", Fields[index++]);
				}
				else
				{
					ib.AddBit("Enable", "N");
				}
				_command = "INSERT INTO DomainRule " + ib.Names + " VALUES " + ib.Values + " ";
				int testItem;
				// Each test takes four fields: item number, header name, test type and value. An
				// item number of 0 ends the list, so "1,Subject,2,spam,0" adds one test and moves
				// on to the actions.
				while(index < Fields.Length)
				{
					testItem = int.Parse(Fields[index++]);
					if(testItem == 0)
						break;
					ib = new InsertBuilder();
					ib.AddInt("DomainID", domainID);
					ib.AddInt("Sequence", seq);
					ib.AddInt("TestItem", testItem);
					ib.AddString("HeaderName", Fields[index++]);
					ib.AddInt("TestType", Fields[index++]);
					ib.AddString("TestValue", Fields[index++]);
					_command += "INSERT INTO DomainRuleTest " + ib.Names + " VALUES " + ib.Values + " ";
				}
				int action;
				// Actions follow in groups of five fields: type, data, reply address, reply name
				// and subject. The list ends at a type of 0 or when the fields run out.
				while(index < Fields.Length)
				{
					action = int.Parse(Fields[index++]);
					if(action == 0)
						break;
					ib = new InsertBuilder();
					ib.AddInt("DomainID", domainID);
					ib.AddInt("Sequence", seq);
					ib.AddInt("ActionType", action);
					ib.AddString("ActionData", Fields[index++]);
					ib.AddString("ReplyAddress", Fields[index++]);
					ib.AddString("ReplyName", Fields[index++]);
					ib.AddString("ReplySubject", Fields[index++]);
					_command += "INSERT INTO DomainRuleAction " + ib.Names + " VALUES " + ib.Values + " ";
				}
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception e)
			{
				Nak(e.Message);
				EndCommand();
			}
		}

		void Process(SqlConnection sql)
		{
			SqlCommand cmd = new SqlCommand(_command, sql);
			try
			{
				cmd.ExecuteNonQuery();
				Ack();
			}
			catch(SqlException)
			{
				Nak(Error.InternalSystem);
			}
			EndCommand();
		}
	}
}
