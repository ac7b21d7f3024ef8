// Stand-in for .NET Framework's installer assembly, absent from .NET 10: an empty namespace, so
// that the files' `using System.Configuration.Install;` lines resolve. Nothing is used from it.
namespace System.Configuration.Install
{
}
