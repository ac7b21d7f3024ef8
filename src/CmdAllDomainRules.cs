/*
 * Returns every rule of one domain, one tagged reply per rule, as name, sequence, Y/N enable, the
 * rule's tests, a 0, its actions and a final 0. The rule rows are read first into a list, and then
 * each rule's tests and actions are queried in turn on the same command.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

//get all the rules (including test sets) associated with a domain from the DomainRule, DomainRuleTest, DomainRuleAction tables.
//in: AllDomainRules + DomainID
//out: Ack/Nak + Name + Sequence + Enable + TestItem + HeaderName + TestType + TestValue {test 0 or *} + 0 + ActionType + ActionData + ReplyAddress + ReplyName + ReplySubject {action 0 or *} + 0
namespace DataMaxNet.Commands
{
	internal class CmdAllDomainRules : NormalCommand
	{
		/// <summary>
		/// Holds one DomainRule row so the first reader can be closed before the per-rule queries
		/// run.
		/// </summary>
		private class Rule
		{
			public int Sequence;
			public string Name;
			public bool Enable;

			public Rule(int seq,string name, bool en)
			{
				Name=name;
				Sequence=seq;
				Enable=en;
			}
		}

		int _domainID;

		protected override UserCommand Clone()
		{
			return new CmdAllDomainRules();
		}
		
		public override void Execute()
		{
			try
			{
				_domainID=GetInt(0);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch (Exception e)
			{
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql)
		{
            SqlCommand cmd = new SqlCommand("SELECT Sequence, Name, Enable FROM DomainRule WHERE DomainID=" + _domainID.ToString(), sql);
			SqlDataReader rdr=cmd.ExecuteReader();
			// The rules are buffered and the reader is closed first because the same connection
			// and command are reused for each rule's test and action queries.
			ArrayList rules=new ArrayList();
			while (rdr.Read())
			{
				rules.Add(new Rule(rdr.GetInt32(0),rdr.GetString(1),rdr.GetBoolean(2)));
			}
			rdr.Close();

			FieldBuilder fields;
			foreach (Rule rule in rules)
			{
				fields=new FieldBuilder('+');
				fields+=rule.Name;
				fields+=rule.Sequence;
				fields+= rule.Enable ? "Y":"N";

                cmd.CommandText = "SELECT TestItem, HeaderName, TestType, TestValue FROM DomainRuleTest WHERE Sequence=" + rule.Sequence.ToString() + " AND DomainID=" + _domainID.ToString();
				rdr=cmd.ExecuteReader();
				while (rdr.Read())
				{
					// TestItem and TestType are read with GetByte, and the nullable text columns
					// go through GetNullString, giving four fields per test.
					fields+=rdr.GetByte(0);
					fields+=DBPool.GetNullString(rdr,1);
					fields+=rdr.GetByte(2);
					fields+=DBPool.GetNullString(rdr,3);
				}
				rdr.Close();
				// The 0 marks the end of the test list, the same terminator the add-rule request
				// layout uses.
				fields+=0;

                cmd.CommandText = "SELECT ActionType, ActionData, ReplyAddress, ReplyName, ReplySubject FROM DomainRuleAction where Sequence=" + rule.Sequence.ToString() + " AND DomainID=" + _domainID.ToString();
				rdr=cmd.ExecuteReader();
				while (rdr.Read())
				{
					fields+=rdr.GetByte(0);
					fields+=DBPool.GetNullString(rdr,1);
					fields+=DBPool.GetNullString(rdr,2);
					fields+=DBPool.GetNullString(rdr,3);
					fields+=DBPool.GetNullString(rdr,4);
				}
				rdr.Close();
				// A second 0 ends the action list, so a rule with no tests or actions sends name,
				// sequence, enable, 0, 0.
				fields+=0;

				TagReply(fields);
			}
			Ack();
			EndCommand();
		}
	}
}
