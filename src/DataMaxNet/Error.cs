/*
 * Defines Error, a set of codes numbered consecutively from 1 to 17.
 */
using System.Runtime.Serialization.Formatters.Binary;

namespace DataMaxNet
{	
	public enum Error
	{
    /// <summary>
    /// Numbering starts at 1, so a default Error value of 0 matches no named member.
    /// </summary>
    Syntax         = 1,
    BadPass        = 2,
    Unknown        = 3,
    NotValidated   = 4,
    InternalSystem = 5,
    Integrity      = 6,
    NotFound       = 7,
    Locked         = 8,
    NoDomain       = 9,
    NoUser         = 10,
    Disabled       = 11,
    NoRegistration = 12,
    DemoReg        = 13,
    AlreadyReg     = 14,
    NotReg         = 15,
    TooManyReg     = 16,
    NotActive      = 17,
  }
}
