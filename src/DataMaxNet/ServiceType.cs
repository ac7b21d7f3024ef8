/*
 * Defines ServiceType with values 0 to 4; None is zero, so an unset value equals None.
 */
using System.Security.Principal;
using System.Security.Cryptography;
using System.Configuration.Install;
using System.Runtime.Serialization.Formatters.Binary;

namespace DataMaxNet
{
	//
	// Specify the service type
	//
	public enum ServiceType
	{
		None     = 0,
		SMTPMax  = 1,
		IMAPMax  = 2,
		POPMax   = 3,
		QueueMax = 4
	}
}
