// Stand-in for server namespaces the module imports but uses nothing from; a referenced assembly needs a type in each.
namespace PELDEBEX.ServerCluster.DataContracts
{
    internal static class NamespaceMarker
    {
    }
}

namespace PELDEBEX.ServerCluster.Contact
{
    internal static class NamespaceMarker
    {
    }
}
