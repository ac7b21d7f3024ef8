/*
 * Base class for commands that are allowed before login. ValidPass lets them check a password
 * against the stored settings password.
 */
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal abstract class QuickCommand : UserCommand
	{
		public override bool CanExecute(UserConnection u)
		{
			return true;
		}

		/// <summary>
		/// Compares the encrypted form of pass with the first MailMaxSettings row. On a mismatch or
		/// a missing row it sends a Nak, marks the connection to drop once output is flushed, and
		/// ends the command, so a caller only needs to return when it gets false.
		/// </summary>
		protected bool ValidPass(SqlConnection sql, string pass)
		{
			SqlDataReader reader = DBPool.ExecuteSingle(sql, "SELECT [Password] FROM MailMaxSettings");
			if(reader.Read())
			{
				string passDB = reader.GetString(0);
				string passEnt = UserConnection.EncryptPassword(pass);
				if(passDB == passEnt)
				{
					reader.Close();
					return true;
				}
				else
				{
					Parent.DisconnectWhenFlushed = true;
					Nak(Error.BadPass);
				}
			}
			else
			{
				Parent.DisconnectWhenFlushed = true;
				Nak(Error.InternalSystem);
			}
			reader.Close();
			EndCommand();
			return false;
		}
	}
}
