/*
 * Deletes the domain whose ID is in field 0. If the method in field 1 is nonzero, it first queues
 * the domain's directory for housekeeping. It then removes the domain's admin list entries, user
 * aliases and domain row, and resets connections that used it as their default.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdDelDomainRecord : NormalCommand
	{
		private int _domainID;
		private int _method;

		protected override UserCommand Clone()
		{
			return new CmdDelDomainRecord();
		}

		public override void Execute()
		{
			try
			{
				_domainID = GetInt(0);
				_method = GetInt(1);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			}
			catch(Exception x)
			{
				Nak(x.Message);
				EndCommand();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql)
		{
			SqlCommand cmd;

			if(_method != 0)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder(80);
				// This insert reads Dir from Domains, so it must run before the domain row is
				// deleted. For example, method 2 on domain 7 adds one row (Dir, '', 2), while
				// method 0 skips the insert entirely.
				sb.AppendFormat("INSERT INTO HouseKeeping SELECT Dir, '', {0} FROM Domains WHERE ID={1}", _method, _domainID);
				cmd = new SqlCommand(sb.ToString(), sql);
				cmd.ExecuteNonQuery();
			}
			cmd = new SqlCommand("DELETE FROM AdminList where DomainID=" + _domainID.ToString(), sql);
			cmd.ExecuteNonQuery();
			cmd = new SqlCommand("DELETE FROM UserAlias where DomainID=" + _domainID.ToString(), sql);
			cmd.ExecuteNonQuery();
			cmd = new SqlCommand("DELETE FROM DOMAINS WHERE ID=" + _domainID.ToString(), sql);
			cmd.ExecuteNonQuery();
			cmd = new SqlCommand("UPDATE CONNECTIONS SET DefaultDomainID=0 WHERE DefaultDomainID=" + _domainID.ToString(), sql);
			cmd.ExecuteNonQuery();
			Ack();
			EndCommand();
		}
	}
}
