using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Outlook.Sync
{
    /// <summary>
    /// Represents an additional layer for integration
    /// and/or compatibility with InfoFlo when sync'ing Outlook entries.
    /// 
    /// This class should add Outlook item properties. The InfoFlo class has
    /// the counterpart. These two classes should never have to be passed to
    /// external methods.
    /// </summary>
    public class OutlookCategoryHeader : OutlookSyncHeader
    {
        public OutlookCategoryHeader()
            : base()
        {
        }
    }
}
