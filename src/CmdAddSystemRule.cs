using System;
using System.Data.SqlClient;

//add a new System rule to the SystemRule, SystemRuleTest, SystemRuleAction tables.
//in: AddSystemRule + name + sequence + N|Y + testItem + headerName + TestType + testValue {test 2 *} +0 + actionType + actionData + replyAddress + replyName + replySubject  {action 2 *} + 0
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAddSystemRule :NormalCommand
	{
		private string _command;

		protected override UserCommand Clone()
		{
			return new CmdAddSystemRule();
		}

		public override void Execute()
		{
			InsertBuilder insert=new InsertBuilder();
			try
			{
				insert.AddString("Name",Fields[0]);
				int seq=int.Parse(Fields[1]);
				insert.AddInt("Sequence",Fields[1]);
				int fieldIndex=2;
				if (Fields[2][0]=='Y' || Fields[2][0]=='N')
					insert.AddBit("Enable",Fields[fieldIndex++]);
				else
					insert.AddBit("Enable","N");
				// All inserts are joined into one batch with a trailing space, so the rule row and
				// its tests and actions go out in one ExecuteNonQuery, in one transaction.
				_command="INSERT INTO SystemRule "+insert.Names+" VALUES "+insert.Values+" ";
				int testItem;
				while (fieldIndex<Fields.Length)
				{
					testItem=int.Parse(Fields[fieldIndex++]);
					// A test item of 0 ends the test list; if the fields run out first, the action
					// loop reads nothing.
					if (testItem==0) break;
					insert=new InsertBuilder();
					// Tests and actions are tied to the rule only by its sequence number, so two
					// system rules with the same sequence would share them.
					insert.AddInt("Sequence",seq);
					insert.AddInt("TestItem",testItem);
					insert.AddString("HeaderName",Fields[fieldIndex++]);
					insert.AddInt("TestType",Fields[fieldIndex++]);
					insert.AddString("TestValue",Fields[fieldIndex++]);
					_command+="INSERT INTO SystemRuleTest "+insert.Names+" VALUES "+insert.Values+" ";
				}
				int actionType;
				while (fieldIndex<Fields.Length)
				{
					actionType=int.Parse(Fields[fieldIndex++]);
					// An action type of 0 ends the action list; every action takes exactly five
					// fields, so a short list throws IndexOutOfRange and is Naked in Execute.
					if (actionType==0) break;
					insert=new InsertBuilder();
					insert.AddInt("Sequence",seq);
					insert.AddInt("ActionType",actionType);
					insert.AddString("ActionData",Fields[fieldIndex++]);
					insert.AddString("ReplyAddress",Fields[fieldIndex++]);
					insert.AddString("ReplyName",Fields[fieldIndex++]);
					insert.AddString("ReplySubject",Fields[fieldIndex++]);
					_command+="INSERT INTO SystemRuleAction "+insert.Names+" VALUES "+insert.Values+" ";
				}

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
			SqlCommand cmd=new SqlCommand(_command,sql,sql.BeginTransaction());
			try
			{
				cmd.ExecuteNonQuery();
				cmd.Transaction.Commit();
				Ack();
			}
			catch (SqlException)
			{
				cmd.Transaction.Rollback();
				Nak(Error.InternalSystem);
			}
			
			EndCommand();
		}
	}
}
