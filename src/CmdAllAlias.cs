/*
 * Lists every alias of one user as alias@domain, with one tagged reply per alias followed by a
 * final Ack.
 */
using System;
using System.Data.SqlClient;

//get alias(es) for a given user in the UserAlias table.
//in: AllAlias + UserID
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAllAlias : NormalCommand
	{
		private int _userID;

		protected override UserCommand Clone()
		{
			return new CmdAllAlias();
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
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT UserAlias.UserID, UserAlias.Alias, UserAlias.DomainID, Domains.DomainName FROM Domains INNER JOIN UserAlias ON Domains.ID = UserAlias.DomainID WHERE UserAlias.UserID={0}",_userID);
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				// The inner join keeps only aliases whose DomainID matches a row in Domains, and
				// gives the domain name used after the "@".
				fields+=rdr[1].ToString()+"@"+rdr[3].ToString();
				TagReply(fields);
			}
			rdr.Close();
			// With no aliases the reply is a lone Ack.
			Ack();
			EndCommand();
		}
	}
}
