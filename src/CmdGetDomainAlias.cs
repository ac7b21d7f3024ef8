/*
 * Maps a domain alias name to the ID of the domain it belongs to. Execute reads the alias and
 * queues Process. Process replies '+' with the DomainID followed by Ack, or NotFound alone.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdGetDomainAlias : NormalCommand
	{
		string _alias;

		protected override UserCommand Clone()
		{
			return new CmdGetDomainAlias();
		}

		public override void Execute()
		{
			try
			{
				_alias = GetStringNonBlank (0);

				DBPool.QueueWork (new DBPool.DataOperation (Process));
			}
			catch (System.Exception x)
			{
				Nak (x.Message);
				EndCommand ();
			}
		}

		private void Process(SqlConnection sql)
		{
			// The SQL text is built directly, with the alias quoted by DBPool.SqlQuote, instead of
			// going through DBPool's {0} placeholders. SingleRow asks for at most one row.
			SqlDataReader reader = new SqlCommand(
				"SELECT DomainID from DomainAlias where AliasName=" + DBPool.SqlQuote (_alias), sql)
				.ExecuteReader(CommandBehavior.SingleRow);
			if (reader.Read ())
			{
				FieldBuilder builder = new FieldBuilder ('+');
				builder += reader[0];
				TagReply (builder);
				Ack ();
			}
			else
			{
				Nak (Error.NotFound);
			}

			reader.Close ();

			EndCommand ();
		}
	}
}
