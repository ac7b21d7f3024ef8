/*
 * Base class for domain commands. It provides a helper that turns off smart hosting for a domain
 * whose smart host address is itself one of the server's domains or domain aliases.
 */
using System.Data.SqlClient;

namespace DataMaxNet.Commands
{
	internal abstract class CmdDomainBase : NormalCommand
	{
		protected static void ClearSmartHostIfLocal(SqlConnection sql, string smartHostAddress, int domainID)
		{
			bool isDomain = false;
			// Alias names are checked first, and the Domains lookup runs only when no alias
			// matched.
			SqlDataReader r = DBPool.ExecuteSingle(sql, "SELECT DomainID from DomainAlias WHERE AliasName={0}", smartHostAddress);
			if(r.Read())
				isDomain = true;
			r.Close();
			if(!isDomain)
			{
				r = DBPool.ExecuteSingle(sql, "SELECT ID from Domains WHERE DomainName={0}", smartHostAddress);
				if(r.Read())
					isDomain = true;
				r.Close();
			}
			if(isDomain)
				DBPool.ExecuteNonQuery(sql, "UPDATE Domains SET SmartHostAddress='', SmartHosting=0 WHERE ID={0}", domainID);
		}
	}
}
