/*
 * Port lookup for service type 2. Clone returns this subclass, so the type is kept.
 */
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	class CmdFindSMTPPorts : CmdFindPortsBase
	{
		public CmdFindSMTPPorts()
			: base (2)
		{
		}

		protected override UserCommand Clone()
		{
			return new CmdFindSMTPPorts ();
		}
	}
}
