/*
 * Lists the forwarding addresses stored for one user in Forwards, with one reply per address and
 * then an Ack, or a Nak if the user ID does not parse.
 */
using System;
using System.Data.SqlClient;

//get email(s) for a given user using the Forwards table.
//in: AllForwards + UserID
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAllForwards : NormalCommand
	{
		private int _userID;

		protected override UserCommand Clone()
		{
			return new CmdAllForwards();
		}

		public override void Execute()
		{
			try
			{
				_userID=GetInt(0);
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
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT EmailAddr FROM Forwards WHERE UserID={0}",_userID);
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				// Each address is its own single-field reply; a user with no forwards gets only
				// the Ack.
				fields+=rdr[0];
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
