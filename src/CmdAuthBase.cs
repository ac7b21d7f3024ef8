using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace DataMaxNet.Commands
{
	/// <summary>
	/// The base of the POP, IMAP and SMTP authentication commands.
	/// </summary>
	internal abstract class CmdAuthBase : NormalCommand
	{
		protected CmdAuthBase()
		{
		}

		/// <summary>
		/// Finds the domain (by name or alias, else by the ID defaultDomain) and its user, checks the
		/// password as CmdSetUserPassword.SetPass stores it (with a timeStamp, APOP's hex MD5 of the
		/// time stamp and the password) and the domain's flag for the service on this link, then
		/// replies Y with the user's ID and mailbox path.
		/// </summary>
		protected void Authorize(SqlConnection sql, string localPart, string domainName, int defaultDomain,
			string password, string timeStamp, int lastIP, string hostName)
		{
			string domainFields = "SELECT ID, DomainName, Dir, DisablePop3Flag, DisableImap4Flag, DisableSMTPFlag FROM Domains ";
			SqlDataReader reader;
			if (domainName.Length > 0)
				reader = DBPool.ExecuteSingle(sql, domainFields + "LEFT OUTER JOIN DomainAlias ON Domains.ID = DomainAlias.DomainID "
					+ "WHERE Domains.DomainName = {0} OR DomainAlias.AliasName = {0}", domainName);
			else
				reader = DBPool.ExecuteSingle(sql, domainFields + "WHERE ID={0}", defaultDomain);
			if (!reader.Read())
			{
				reader.Close();
				Parent.BadDomainReport(localPart, domainName, lastIP);
				Fail(Error.NoDomain);
				return;
			}
			int domainID = reader.GetInt32(0);
			domainName = reader.GetString(1);
			string dir = reader.GetString(2);
			bool disabled = (Parent.SVCType == ServiceType.POPMax && reader.GetBoolean(3))
				|| (Parent.SVCType == ServiceType.IMAPMax && reader.GetBoolean(4))
				|| (Parent.SVCType == ServiceType.SMTPMax && reader.GetBoolean(5));
			reader.Close();

			reader = DBPool.ExecuteSingle(sql, "SELECT ID, UserName, [Password] FROM Users WHERE ID=dbo.FindUserID( {0}, {1} )", domainID, localPart);
			if (!reader.Read())
			{
				reader.Close();
				Parent.NoUserReport(localPart, domainName, lastIP);
				Fail(Error.NoUser);
				return;
			}
			int userID = reader.GetInt32(0);
			string userName = reader.GetString(1);
			string stored = reader.GetString(2);
			reader.Close();

			if (!(bool)DBPool.ExecuteScalar(sql, "SELECT ClearTextPasswords FROM MailMaxSettings") && stored.Length != 0)
			{
				// SetPass keeps only the first 16 characters of a password in this form.
				stored = Decrypt(stored, userName);
				if (password.Length > 16 && timeStamp.Length == 0)
					password = password.Substring(0, 16);
			}
			if (timeStamp.Length > 0 && stored != null)
				stored = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(timeStamp + stored)));
			if (stored == null || string.Compare(stored, password, timeStamp.Length > 0) != 0)
			{
				Parent.BadPassReport(localPart, domainName, lastIP);
				Fail(Error.BadPass);
				return;
			}
			if (disabled)
			{
				Fail(Error.Disabled);
				return;
			}

			if (lastIP != 0)
			{
				DBPool.ExecuteNonQuery(sql, "UPDATE Users SET LastIP={0}, LastConnectTime={1} WHERE ID={2}", lastIP, DataMax.UnixTime(), userID);
				Parent.AddUser();
				Parent.ReportConnect(userName, domainName, lastIP);
			}
			Count(true);
			FieldBuilder fb = new FieldBuilder('Y');
			fb += userID;
			fb += BuildPath(dir, userName);
			TagReply(fb);
		}

		/// <summary>
		/// Reverses SetPass: the stored bytes XOR the MD5 of the user name give the password, padded
		/// with zeros. Null when the stored text is not in that form.
		/// </summary>
		private static string Decrypt(string stored, string userName)
		{
			byte[] xor = new byte[18];
			int length;
			if (!Convert.TryFromBase64String(stored, xor, out length) || length != 18)
				return null;
			byte[] md5 = MD5.HashData(Encoding.ASCII.GetBytes(userName));
			StringBuilder password = new StringBuilder(16);
			for (int i = 0; i < 16 && (xor[i] ^ md5[i]) != 0; i++)
				password.Append((char)(xor[i] ^ md5[i]));
			return password.ToString();
		}

		private void Fail(Error e)
		{
			Count(false);
			Nak(e);
		}

		/// <summary>
		/// Counts a POP or IMAP login, or its failure, by the service on this link.
		/// </summary>
		private void Count(bool ok)
		{
			lock (_Statistics)
			{
				Usage stats = CurrentStats;
				if (Parent.SVCType == ServiceType.POPMax)
				{
					if (ok)
						stats._POPConnect++;
					else
						stats._POPFailures++;
				}
				else if (Parent.SVCType == ServiceType.IMAPMax)
				{
					if (ok)
						stats._IMAPConnect++;
					else
						stats._IMAPFailures++;
				}
			}
		}
	}
}
