/*
 * Returns every domain with its settings. Each row is sent as one tagged reply, with the columns
 * in select order, and a final Ack follows. The request takes no arguments, so Execute queues the
 * query directly, without any parsing.
 */
using System.Data.SqlClient;

//gets all the domains and associated info.
//in: AllDomainRecords
//out: (Ack/Nak) + dID + dName + dDir + dAccountLimit + dDomainType + dForwardURL + dForwardPort + dLocalDomain
namespace DataMaxNet.Commands
{
	internal class CmdAllDomainRecords : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAllDomainRecords();
		}
		
		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(SqlConnection sql)
		{
            // The CD/CU join resolves the CatchAll user ID to user@domain (Expr1), and the MU/MD
            // join does the same for MonitorID (Expr2); the left outer joins keep domains that
            // have neither.
            SqlCommand cmd = new SqlCommand("SELECT Domains.ID, Domains.DomainName, Domains.Dir, Domains.AccountLimit, Domains.DomainType, Domains.DeliveryAddress, Domains.SmartHosting, Domains.SmartHostAddress, Domains.DefaultDiskLimit, Domains.SendLimitMessages, Domains.SendLimitBytes, Domains.DisableSMTPFlag, Domains.DisablePop3Flag, Domains.DisableImap4Flag, Domains.HousekeepingType, Domains.HousekeepingThresh, Domains.CatchAll, Domains.OverlimitNotice, Domains.Overlimit, Domains.BlankPasswordSetting, CU.UserName + '@' + CD.DomainName AS Expr1, Domains.BackupPriority, Domains.MessageByteLimit, Domains.MonitorID, MU.UserName + '@' + MD.DomainName AS Expr2, Domains.UseInternalScan FROM Domains LEFT OUTER JOIN Domains CD INNER JOIN Users CU ON CD.ID = CU.DomainID ON Domains.CatchAll = CU.ID LEFT OUTER JOIN Users MU INNER JOIN Domains MD ON MU.DomainID = MD.ID ON Domains.MonitorID = MU.ID", sql);
			SqlDataReader rdr=cmd.ExecuteReader();
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				// All 26 selected columns are copied in order, so adding a column to the query
				// also adds a field to each reply.
				for (int i=0;i<rdr.FieldCount;i ++)
				{
					fields+=rdr[i];
				}
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
