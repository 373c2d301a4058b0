// Stand-in for the Redemption loader (Library.Redemption.RedemptionLoader) and the maker's
// PELDEBEX.Library.Redemption namespace, which the sync module imports but takes nothing from (see README).
namespace Library.Redemption
{
    public static class RedemptionLoader
    {
        public static global::Redemption.RDOSession new_RDOSession()
        {
            return new global::Redemption.MemSession();
        }
    }
}

namespace PELDEBEX.Library.Redemption
{
    // Keeps the namespace in the assembly.
    internal static class RedemptionNamespace
    {
    }
}
