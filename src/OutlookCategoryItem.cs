/*
 * Wraps a Redemption category for Outlook sync, using its ID, name and last-used time as the
 * entity's identity, title and modification stamp; sync state sits in settable properties.
 */
using System;
using PELDEBEX.ServerCluster.Common;
using log4net;
using System.Reflection;
using Redemption;

namespace PELDEBEX.Client.Outlook.Sync
{
    internal class OutlookCategoryItem : IOutlookSyncEntity
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public RDOCategory Category { get; private set; }

        public OutlookCategoryItem(RDOCategory category)
        {
            Category = category;
        }

        public string Id
        {
            get
            {
                // Without a category, the Id is empty instead of throwing.
                if (Category == null) return string.Empty;
                
                return Category.CategoryID;
            }
        }
        public DateTime LastModified
        {
            get
            {
                // Future last-used times are clamped to the current local time before conversion
                // to UTC, so the stamp is never later than now.
                return (Category.LastTimeUsed > DateTime.Now ? DateTime.Now : Category.LastTimeUsed).ToUniversalTime();
            }
        }
        public DateTime LastSync { get; set; }
        public bool IsDeleted { get; set; }

        public override string ToString()
        {
            if (Category != null) return string.Format("Id={0}, Name={1}", Id, Category.Name);

            return string.Empty;
        }

        public string DisplayTitle
        {
            get
            {
                if (Category == null) return string.Empty;

                return Category.Name;
            }
        }
    }
}
