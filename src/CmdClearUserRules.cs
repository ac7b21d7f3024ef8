/*
 * Deletes all UserRule rows of the user ID in field 0 through CmdClearUserTable.
 */
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdClearUserRules : CmdClearUserTable
	{
		protected override UserCommand Clone()
		{
			return new CmdClearUserRules();
		}

		public CmdClearUserRules() : base("UserRule")
		{
		}
	}
}
