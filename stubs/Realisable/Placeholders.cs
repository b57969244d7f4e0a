// Stand-in for the host's API (Realisable.*): namespaces the connector imports but uses nothing from.
namespace Realisable.Assembly.DockManager
{
    internal static class Placeholder
    {
    }
}

namespace Realisable.Utils.Threading
{
    internal static class Placeholder
    {
    }
}
