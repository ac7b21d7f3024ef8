/*
 * Reports version, registration and usage counts in one 'Y' line. Process reads Serial and
 * VirusUpdateStatus from MailMaxSettings, the file version of the running assembly, and user
 * counts from the GetUserStats procedure, then adds the DataMax totals. If either query returns no
 * row, the reply is Nak InternalSystem.
 */
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdGetRegistration : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdGetRegistration();
		}

		public override void Execute()
		{
			DBPool.QueueWork (new DBPool.DataOperation (Process));
		}

		private void Process (SqlConnection sql)
		{
			SqlDataReader reader = DBPool.ExecuteSingle(sql, "SELECT [Serial], VirusUpdateStatus FROM MailMaxSettings");

			string serial = null;
			string status = null;
			bool ok = false;
			if (reader.Read())
			{
				// Null columns become empty strings, so both fields always carry text.
				serial = (reader.IsDBNull (0)) ? "" : reader.GetString(0);
				status = (reader.IsDBNull (1)) ? "" : reader.GetString(1);
				ok = true;
			}
			reader.Close ();

			// The version info is read even when the settings row is missing, but it is only used
			// on success.
			string path = Assembly.GetExecutingAssembly ().Location;
			FileVersionInfo info = FileVersionInfo.GetVersionInfo (path);
			string fileVersion = info.FileVersion;

			if (ok)
			{
				// GetUserStats has to return four integer columns: active, inactive, local active
				// and local inactive users.
				reader = DBPool.ExecuteSingle (sql, "EXECUTE GetUserStats");
				if (reader.Read ())
				{
					int activeUsers = reader.GetInt32(0);
					int inactiveUsers = reader.GetInt32(1);
					int localActiveUsers = reader.GetInt32(2);
					int localInactiveUsers = reader.GetInt32(3);

					// The line has seventeen fields, and the order here is the order of the fields
					// in the reply.
					FieldBuilder builder = new FieldBuilder ('Y');
					builder += fileVersion;
					builder += serial;
					builder += DataMax.NumUsers;
					builder += DataMax.NumSMTP;
					builder += DataMax.NumPOP;
					builder += DataMax.NumIMAP;
					builder += DataMax.NumQueue;
					builder += DataMax.Expiration;
					builder += DataMax.NumUserVirus;
					builder += DataMax.NumDomainVirus;
					builder += activeUsers;
					builder += inactiveUsers;
					builder += localActiveUsers;
					builder += localInactiveUsers;
					builder += status;
					builder += DataMax.VirusCheckType;
					builder += DataMax.VirusExpiration;

					TagReply (builder);
				}
				else
				{
					Nak (Error.InternalSystem);
				}
				reader.Close ();
			}
			else
			{
				Nak(Error.InternalSystem);
			}

			EndCommand ();
		}
	}
}
