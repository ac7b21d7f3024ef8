/*
 * Lists the domain IDs that a user administers, all on one 'Y' line.
 */
using System;

namespace DataMaxNet.Commands
{
	class CmdGetAdminList : NormalCommand
	{
		private int _userID;

		protected override UserCommand Clone()
		{
			return new CmdGetAdminList();
		}

		public override void Execute()
		{
			try
			{
				// The user ID is the only argument. If parsing fails, the command is Nak'd and
				// ended here.
				_userID = GetInt(0);

				DBPool.QueueWork (new DBPool.DataOperation (Process));
			}
			catch (System.Exception x)
			{
				Nak (x.Message);
				EndCommand ();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			System.Data.SqlClient.SqlDataReader reader = DBPool.Execute(sql, "SELECT DomainID FROM AdminList WHERE UserID={0}", _userID);

			// The builder is created before the loop so that every DomainID lands on the same
			// line. A user with no rows still gets a bare 'Y' line rather than NotFound, and no
			// Ack follows.
			FieldBuilder builder = new FieldBuilder ('Y');

			while (reader.Read())
			{
				builder += reader[0];
			}

			reader.Close();
			TagReply (builder);
			EndCommand();
		}
	}
}
