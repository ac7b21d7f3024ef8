/*
 * Once ValidPass accepts the password in field 0, checks whether two e-mail addresses resolve to
 * the same user. It replies Y with that user ID, an Integrity Nak when they name different users,
 * or an Unknown Nak when either address is not found.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdCheckDuplicateAddress : QuickCommand
	{
		private string _password;
		private string _address1;
		private string _address2;

		protected override UserCommand Clone()
		{
			return new CmdCheckDuplicateAddress();
		}

		public override void Execute()
		{
			try
			{
				_password = GetStringNonBlank(0);
				_address1 = GetStringNonBlank(1);
				_address2 = GetStringNonBlank(2);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception x)
			{
				Nak(x.Message);
				EndCommand();
			}
		}

		/// <summary>
		/// Returns the user ID for local@domain, matching the domain by name or alias and the local
		/// part by user name or user alias. Text that does not split into exactly two parts, such
		/// as "a@b@c", returns 0, and so does no match.
		/// </summary>
		private int GetUserID(SqlConnection sql, string address)
		{
			string[] sa = address.Split('@');
			if(sa.Length != 2)
				return 0;

			SqlDataReader r = DBPool.ExecuteSingle(sql, "SELECT Users.ID FROM Users INNER JOIN Domains ON Users.DomainID = Domains.ID "
				+ "LEFT OUTER JOIN DomainAlias ON Domains.ID = DomainAlias.DomainID "
				+ "LEFT OUTER JOIN UserAlias ON Users.ID = UserAlias.UserID "
				+ "WHERE (Domains.DomainName = {0} OR DomainAlias.AliasName = {0}) "
				+ " AND (UserAlias.Alias = {1} OR Users.UserName = {1})", sa[1], sa[0]);
			int ret = 0;
			if(r.Read())
				ret = r.GetInt32(0);

			r.Close();
			return ret;
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			if(!ValidPass(sql, _password))
				return;

			// We need to always disconnect after writes...
			Parent.DisconnectWhenFlushed = true;

			// Lookup both users.
			int u1 = GetUserID(sql, _address1);
			if(u1 != 0)
			{
				// The second address is looked up only after the first one has been found.
				int u2 = GetUserID(sql, _address2);
				if(u2 != 0)
				{
					if(u1 == u2)
						Parent.Queue("Y" + u1.ToString() + "\r\n");
					else
						Nak(Error.Integrity);
				}
				else
					Nak(Error.Unknown);
			}
			else
				Nak(Error.Unknown);

			EndCommand();
		}
	}
}
