/*
 * Lists the alias names of one domain from DomainAlias, with one tagged reply for each row and
 * then an Ack; a non-numeric domain ID is reported as a Nak before any query runs.
 */
using System;
using System.Data.SqlClient;

//get alias(es) for a given domain in the DomainAlias table.
//in: AllDomainAlias + DomainID
//out: Ack/Nak
namespace DataMaxNet.Commands
{
	internal class CmdAllDomainAlias : NormalCommand
	{
		private int _domainID;

		protected override UserCommand Clone()
		{
			return new CmdAllDomainAlias();
		}

		public override void Execute()
		{
			try
			{
				_domainID=GetInt(0);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch (Exception e)
			{
				Nak(e.Message);
				EndCommand();
			}
		}

		private void Process(SqlConnection sql)
		{
			SqlDataReader rdr=DBPool.Execute(sql,"SELECT AliasName FROM DomainAlias WHERE DomainID={0}",_domainID);
			FieldBuilder fields;
			// Each alias becomes its own single-field reply; if there are no rows, only the Ack is
			// sent.
			while (rdr.Read())
			{
				fields=new FieldBuilder('+');
				fields+=rdr[0];
				TagReply(fields);
			}
			rdr.Close();
			Ack();
			EndCommand();
		}
	}
}
