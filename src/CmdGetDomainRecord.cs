/*
 * Returns the full Domains row for one ID as a single 'Y' line of 26 columns. Execute parses the
 * integer ID and queues Process, which builds the query and sends the reply.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdGetDomainRecord : NormalCommand
	{
		int _domainID;

		protected override UserCommand Clone()
		{
			return new CmdGetDomainRecord();
		}

		public override void Execute()
		{
			try
			{
				// If parsing fails, the exception text is Nak'd and the command ends here, because
				// Process is never queued.
				_domainID = GetInt (0);

				DBPool.QueueWork (new DBPool.DataOperation (Process));
			}
			catch (System.Exception x)
			{
				Nak (x.Message);
				EndCommand ();
			}
		}

		/// <summary>
		/// The Ack follows the Y line only; an unknown ID gets NotFound alone.
		/// </summary>
		private void Process(SqlConnection sql)
		{
			// The order of the columns here sets the order of the fields in the reply line.
			SqlDataReader reader = new SqlCommand(
				"SELECT ID, DomainName, Dir, AccountLimit, DomainType, DeliveryAddress, SmartHosting, SmartHostAddress, DefaultDiskLimit, SendLimitMessages, SendLimitBytes, DisableSMTPFlag, DisablePop3Flag, DisableImap4Flag, HousekeepingType, HousekeepingThresh, CatchAll, OverlimitNotice, Overlimit, BlankPasswordSetting, CatchAllAddress, BackupPriority, MessageByteLimit, MonitorID, MonitorAddress, UseInternalScan "
				+ "FROM Domains where ID=" + _domainID.ToString (), sql)
				.ExecuteReader(CommandBehavior.SingleRow);
			if (reader.Read ())
			{
				FieldBuilder builder = new FieldBuilder ('Y');
				// 26 is the number of selected columns, ID through UseInternalScan. Adding or
				// removing a column means changing this bound too.
				for (int i = 0; i < 26; i++)
				{
					builder += reader[i];
				}
				TagReply (builder);
				Ack ();
			}
			else
			{
				Nak(Error.NotFound);
			}

			reader.Close ();

			EndCommand ();
		}
	}
}
