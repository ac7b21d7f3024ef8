/*
 * Builds one SQL batch holding a user rule, its tests and its actions from the request fields,
 * then Process runs that batch inside a single transaction. Tests and actions are read as
 * repeating groups, and a value of 0, or running out of fields, ends each list. The commit is
 * followed by Ack; an SqlException rolls back and is followed by Nak, so the rule is never stored
 * only in part.
 */
using System;
using System.Data.SqlClient;

//add a new user rule to the UserRule, UserRuleTest, UserRuleAction tables.
//in: AddUserRule + userid + name + sequence + N|Y + testItem + headerName + TestType + testValue {test 2 *} + 0 + actionType + actionData + replyAddress + replyName + replySubject {action 2 *} + 0
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAddUserRule :NormalCommand
	{
		private string _command;

		protected override UserCommand Clone()
		{
			return new CmdAddUserRule();
		}

		public override void Execute()
		{
			InsertBuilder insert=new InsertBuilder();
			try
			{
				// The user ID and sequence are parsed once and repeated in every test and action
				// row, which ties those rows to this rule.
				int userid=int.Parse(Fields[0]);
				insert.AddInt("UserID",userid);
				insert.AddString("Name",Fields[1]);
				int seq=int.Parse(Fields[2]);
				insert.AddInt("Sequence",seq);
				int fieldIndex=3;
				// The Enable flag is optional; for fields "5","Spam","3","1",... the fourth field
				// "1" is not Y or N, so fieldIndex stays at 3, Enable is stored as "N", and "1" is
				// read as the first test item.
				if (Fields[3][0]=='Y' || Fields[3][0]=='N')
					insert.AddBit("Enable",Fields[fieldIndex++]);
				else
					insert.AddBit("Enable","N");
				// The rule, test and action inserts are joined into one batch and run in a single
				// ExecuteNonQuery, in one transaction.
				_command="INSERT INTO UserRule "+insert.Names+" VALUES "+insert.Values+" ";
				int testItem;
				// Each test uses four fields after its item number; a group cut short throws on
				// the indexer and is reported as a Nak.
				while (fieldIndex<Fields.Length)
				{
					testItem=int.Parse(Fields[fieldIndex++]);
					if (testItem==0) break;
					insert=new InsertBuilder();
					insert.AddInt("UserID",userid);
					insert.AddInt("Sequence",seq);
					insert.AddInt("TestItem",testItem);
					insert.AddString("Header",Fields[fieldIndex++]);
					insert.AddInt("TestType",Fields[fieldIndex++]);
					insert.AddString("TestValue",Fields[fieldIndex++]);
					_command+="INSERT INTO UserRuleTest "+insert.Names+" VALUES "+insert.Values+" ";
				}
				int actionType;
				// Each action uses five fields after its type, ended by a 0 type or by the end of
				// the fields.
				while (fieldIndex<Fields.Length)
				{
					actionType=int.Parse(Fields[fieldIndex++]);
					if (actionType==0) break;
					insert=new InsertBuilder();
					insert.AddInt("UserID",userid);
					insert.AddInt("Sequence",seq);
					insert.AddInt("ActionType",actionType);
					insert.AddString("ActionData",Fields[fieldIndex++]);
					insert.AddString("ReplyAddress",Fields[fieldIndex++]);
					insert.AddString("ReplyName",Fields[fieldIndex++]);
					insert.AddString("ReplySubject",Fields[fieldIndex++]);
					_command+="INSERT INTO UserRuleAction "+insert.Names+" VALUES "+insert.Values+" ";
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
			// The transaction is opened on the pooled connection and bound to the command, so the
			// whole batch commits or rolls back together.
			SqlCommand cmd=new SqlCommand(_command,sql,sql.BeginTransaction());
			try
			{
				cmd.ExecuteNonQuery();
				cmd.Transaction.Commit();
				Ack();
			}
			catch (SqlException)
			{
				// Only an SqlException is caught here; rolling back removes any rows the batch had
				// already inserted.
				cmd.Transaction.Rollback();
				Nak(Error.InternalSystem);
			}
			
			EndCommand();
		}
	}
}
