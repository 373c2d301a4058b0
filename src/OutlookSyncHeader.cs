using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// The Outlook side of a sync pair. The engine matches it to a server header by entry id, or by
    /// one of its keys: the entry id plus whatever the subclass adds.
    /// </summary>
    public abstract class OutlookSyncHeader
    {
        protected OutlookSyncHeader()
        {
        }

        public string Id { get; set; }

        /// <summary>
        /// Items are fetched from Outlook by this id, and it is the entry id itself.
        /// </summary>
        public string OutlookEntryId
        {
            get { return Id; }
        }

        public string OutlookStoreId { get; set; }
        public string OutlookFolderId { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime LastSync { get; set; }
        public bool IsDeleted { get; set; }

        public IList<string> GetKeys()
        {
            List<string> keys = new List<string>();
            if (!String.IsNullOrEmpty(Id))
                keys.Add(Id);
            keys.AddRange(GetAdditionalKeys());
            return keys;
        }

        protected virtual IList<string> GetAdditionalKeys()
        {
            return new List<string>();
        }
    }
}
