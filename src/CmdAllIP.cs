/*
 * Lists each row of Connections with its IP, default domain ID, display flag and the default
 * domain's name, one tagged reply per row and then an Ack.
 */
using System.Data.SqlClient;

//gets all the ip's from the Connections table.
//in: AllIP
//out: Ack/Nak + IPInt + DefaultDomainID + UseDefaultDomainFlag + (domainName)
namespace DataMaxNet.Commands
{
	internal class CmdAllIP : NormalCommand
	{
		protected override UserCommand Clone()
		{
			return new CmdAllIP();
		}

		public override void Execute()
		{
			DBPool.QueueWork(new DBPool.DataOperation(Process));
		}

		private void Process(SqlConnection sql)
		{
			// The left join keeps connections whose DefaultDomainID matches no domain, and their
			// domain name field is then null.
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT Connections.IP, Connections.DefaultDomainID, Connections.DisplayDomain, Domains.DomainName FROM Connections LEFT JOIN Domains ON Connections.DefaultDomainID = Domains.ID");
			FieldBuilder fields;
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				// The IP is added through AddIP rather than as a raw value.
				fields.AddIP(rdr[0]);
				fields+=rdr[1];
				fields+=rdr[2];
				fields+=rdr[3];
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
