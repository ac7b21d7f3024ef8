/*
 * Sets the system password: the trimmed field is refused if blank, cut to 50 characters, stored
 * encrypted in the settings table, and also written to a registry value as hex text.
 */
using System;
using System.Data.SqlClient;
using DataMax5;
using Microsoft.Win32;

namespace DataMaxNet.Commands
{
	internal class CmdSetPassword : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdSetPassword();
		}

		public override void Execute()
		{
			DBPool.QueueWork( new DBPool.DataOperation( Process ) );
		}

		private void Process( SqlConnection sql )
		{
			// no field at all is a blank password too
			if( Fields.Length == 0 )
				Fields = new string[] { "" };
			Fields[ 0 ] = Fields[ 0 ].Trim();
			if( Fields[ 0 ].Length == 0 )
			{
				Nak( "Password cannot be blank" );
				EndCommand();
				return;
			}

			if( Fields[ 0 ].Length > 50 )
				Fields[ 0 ] = Fields[ 0 ].Substring( 0, 50 );

			string pass = UserConnection.EncryptPassword( Fields[ 0 ] );

			SqlCommand exec;
			exec = new SqlCommand("UPDATE MailMaxSettings SET [Password]=@pass", sql);
			exec.Parameters.AddWithValue( "@pass", pass );
			exec.ExecuteNonQuery();

			// ASCII encoding turns non-ASCII characters into '?'; for the text abc, the bytes
			// print as 61-62-63 and become 616263 once the dashes are removed.
			byte[] bFields = System.Text.Encoding.ASCII.GetBytes( Fields[ 0 ] );
			string encryptedString = System.BitConverter.ToString( bFields );
			encryptedString = encryptedString.Replace( "-", "" );

			try
			{
				// A missing key or lack of write access is swallowed, so the Ack is sent even when
				// the registry was not updated.
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
					@"SOFTWARE\Fenvalio Software\DataMax5", true );
				key.SetValue( "DBFlags", encryptedString );
				key.Close();
			}
			catch( Exception )
			{
			}

			Ack();

			EndCommand();
		}
	}
}
