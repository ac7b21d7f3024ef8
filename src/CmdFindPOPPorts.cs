/*
 * Port lookup for service type 1. Clone returns this subclass, so the type is kept.
 */
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdFindPOPPorts : CmdFindPortsBase
	{
		public CmdFindPOPPorts()
			: base (1)
		{
		}

		protected override UserCommand Clone()
		{
			return new CmdFindPOPPorts ();
		}
	}
}
