using System.Diagnostics;
using System.Net.Sockets;
using System.Timers;
using System.Data.SqlClient;

namespace DataMaxNet
{
  // Process the possible Sql Errors we may get
  internal enum SqlError
  {
    /// <summary>
    /// These values are compared against SQL Server error numbers, so each must stay equal to the
    /// server's number for that condition.
    /// </summary>
    ColNotUnique      = 2705,
    CannotDropMissing = 3701,
    AlreadyExists     = 2714,
    IndexExists       = 1913,
    DuplicateExists	  = 1505,
    DuplicateKeyRow   = 2601,
    ForeignKeyConflict = 547,
  }
}
