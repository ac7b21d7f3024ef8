// Namespaces that some files name in a using line and use nothing from.
namespace DataMax5
{
}

namespace Utilities
{
}
