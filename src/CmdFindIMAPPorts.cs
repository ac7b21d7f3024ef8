/*
 * Port lookup for service type 3. Clone returns this subclass, so the type is kept.
 */
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdFindIMAPPorts : CmdFindPortsBase
	{
		public CmdFindIMAPPorts()
			: base (3)
		{
		}

		protected override UserCommand Clone()
		{
			return new CmdFindIMAPPorts ();
		}
	}
}
