/*
 * Deletes all Forwards rows of the user ID in field 0, using CmdClearUserTable's parsing and
 * delete.
 */
using System.Configuration.Install;
using System.Data.SqlClient;
using DataMaxNet.Commands;

namespace DataMaxNet.Commands
{
	internal class CmdClearForwards : CmdClearUserTable
	{
		public CmdClearForwards() : base("Forwards")
		{
		}
		protected override UserCommand Clone()
		{
			return new CmdClearForwards();
		}
	}
}
