/*
 * Lists every DNS override IP as one '+' line each, ending with Ack. It takes no arguments, so
 * Execute has no parse step that could fail.
 */
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdGetDNSOverrides : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdGetDNSOverrides ();
		}

		public override void Execute ()
		{
			DBPool.QueueWork (new DBPool.DataOperation (Process));
		}

		private void Process(SqlConnection sql)
		{
			SqlDataReader reader = DBPool.Execute(sql, "SELECT IP FROM DNSOverride");
			while (reader.Read())
			{
				FieldBuilder builder = new FieldBuilder ('+');
				// Formats the IP as eight uppercase hex digits. For example, 167772161 becomes
				// 0A000001 and -1 becomes FFFFFFFF.
				builder += reader.GetInt32(0).ToString ("X8");
				TagReply (builder);
			}

			reader.Close ();
			Ack ();

			EndCommand ();
		}
	}
}
