using System.Configuration.Install;
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	/// <summary>
	/// An empty abstract base that derives from NormalCommand.
	/// </summary>
	internal abstract class CmdAuthBase : NormalCommand
	{
		protected CmdAuthBase()
		{
		}
	}
}
