using System;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// An Outlook item loaded for a sync step.
    /// </summary>
    public interface IOutlookSyncEntity
    {
        string Id { get; }
        DateTime LastModified { get; }
        DateTime LastSync { get; set; }
        bool IsDeleted { get; set; }
        string DisplayTitle { get; }
    }

    /// <summary>
    /// A server item loaded for a sync step.
    /// </summary>
    public abstract class OutlookSyncEntity
    {
        public virtual string DisplayTitle { get; set; }
    }
}
