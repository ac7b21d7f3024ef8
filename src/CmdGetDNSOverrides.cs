using System.Text;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	/// <summary>
	/// Sends every DNS override IP as one '+' line, then Ack.
	/// </summary>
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
				StringBuilder temp = new System.Text.StringBuilder (8);
				// The value is written as eight hexadecimal digits, padded with zeros, whatever
				// its sign.
				temp.AppendFormat ("{0:X8}", reader.GetInt32(0));
				builder += temp.ToString ();
				TagReply (builder);
			}

			reader.Close ();
			Ack ();

			EndCommand ();
		}
	}
}
