using System;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Text;
using System.Configuration.Install;

namespace DataMaxNet.Commands {
	internal class CmdSetUserPassword : NormalCommand {
		private int _userID;
		private string _password;

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdSetUserPassword();
		}

		public override void Execute() {
			try {
				_userID = GetInt(0);
				_password = GetString(1);

				DBPool.QueueWork(new DBPool.DataOperation(this.Process));
			} catch (Exception e) {
				Nak(e.Message);
				EndCommand();
			}
		}

		/// <summary>
		/// Callable directly with an open connection.
		/// </summary>
		public static void SetPass(SqlConnection sql, int userID, string password) {
			// In cleartext mode, or for an empty password, the value is stored exactly as given.
			bool cleartext = (bool)DBPool.ExecuteScalar(sql, "SELECT ClearTextPasswords FROM MailMaxSettings");

			SqlDataReader reader;
			if ((!cleartext) && password.Length != 0) {
				reader = DBPool.ExecuteSingle(sql, "SELECT UserName FROM Users WHERE ID={0}", userID);
				// An unknown user ID returns without writing anything.
				if (!reader.Read()) {
					reader.Close();
					return;
				}

				string UserName = reader.GetString(0);
				reader.Close();

				/* 1. MD5 the user name
				 * 2. XOR the MD5 with the password (up to 16 bytes)
				 * 3. Sum the XORed bytes into a 16-bit checksum
				 * 4. Append the 2 checksum bytes to the end of the XOR
				 * 5. Base64 encode the calculated data
				 * 6. Store the result in the database
				 */

				MD5CryptoServiceProvider MD5Prov;
				byte[] UserNameAscii, MD5, PasswordAscii, PaddedXOR;
				short BitSum;

				MD5Prov = new MD5CryptoServiceProvider();
				UserNameAscii = Encoding.ASCII.GetBytes(UserName);
				MD5 = MD5Prov.ComputeHash(UserNameAscii);
				// Non-ASCII characters encode as '?', so they all XOR the same way.
				PasswordAscii = Encoding.ASCII.GetBytes(password);
				// Only the first 16 password bytes are used; a shorter password leaves the
				// remaining MD5 bytes unchanged.
				PaddedXOR = new byte[18]; // 16 (MD5) + 2 (Checksum)
				Array.Clear(PaddedXOR, 0, 16);

				BitSum = 0;

				for (int i = 0; i < 16; i++) // XOR the password over the MD5
				{
					if (i < PasswordAscii.Length) {
						PaddedXOR[i] = (byte)(MD5[i] ^ PasswordAscii[i]); // XOR padded
					} else {
						PaddedXOR[i] = MD5[i];
					}

					// A short is enough: 16 bytes of at most 255 sum to at most 4080, so the sum
					// never overflows and never goes negative.
					BitSum += PaddedXOR[i]; // Checksum the XOR
				}

				// The checksum is stored low byte first, e.g. 4080 (0x0FF0) is stored as 0xF0 then
				// 0x0F.
				PaddedXOR[16] = (byte)(BitSum % 256);
				PaddedXOR[17] = (byte)(BitSum / 256);

				ToBase64Transform B64 = new ToBase64Transform();
				byte[] Base64_XOR = new byte[24];

				// 18 bytes encode to exactly 24 Base64 characters with no padding.
				for (int i = 0; i < 6; i++) // Convert to base64, 18 sets of 3 bytes = 6 sets of 4
				{
					B64.TransformBlock(PaddedXOR, i * 3, 3, Base64_XOR, i * 4);
				}

				password = Encoding.ASCII.GetString(Base64_XOR, 0, 24); // Convert out to string
			}

			DBPool.ExecuteNonQuery(sql, "UPDATE Users SET [PASSWORD]={0} WHERE ID={1}", password, userID);
		}

		private void Process(SqlConnection sql) {
			SetPass(sql, _userID, _password);

			Ack();
			EndCommand();
		}
		#endregion
	}
}
