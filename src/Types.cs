/*
 * Adapts Outlook data from the Redemption library into sync entities. OutlookContactItem wraps a
 * contact and reads its identity, timestamps and parent folder and store from that item.
 * OutlookCalendarHeader supplies extra matching keys built from its message id and its subject
 * plus start date. ContactSyncItem holds server-side contact and company records and takes its id
 * and title from the contact when one is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using RDO = Redemption;
using log4net;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Outlook.Sync {
    public class OutlookContactItem : IOutlookSyncEntity {
        private static readonly ILog m_logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public OutlookContactItem(RDO.RDOContactItem item) {
            Item = item;
        }

        public RDO.RDOContactItem Item { get; private set; }

        public string Id {
            get { return Item.EntryID; }
        }

        /// <summary>
        /// Converted to UTC so it can be compared with other UTC timestamps.
        /// </summary>
        public DateTime LastModified {
            get { return Item.LastModificationTime.ToUniversalTime(); }
        }

        public DateTime LastSync { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// A failing parent lookup or cast is logged and yields an empty string instead of
        /// throwing.
        /// </summary>
        public string FolderId {
            get {
                string id = string.Empty;
                try {
                    id = ((RDO.IRDOFolder) Item.Parent).EntryID;
                } catch (Exception e) {
                    m_logger.Error("Error on get folder id", e);
                }
                return id;
            }
        }

        /// <summary>
        /// Same fallback as FolderId: on any exception it logs the error and returns an empty
        /// string.
        /// </summary>
        public string StoreId {
            get {
                string id = string.Empty;
                try {
                    id = ((RDO.IRDOFolder) Item.Parent).StoreID;
                } catch (Exception e) {
                    m_logger.Error("Error on get store id", e);
                }
                return id;
            }
        }

        public string DisplayTitle {
            get { return Item.Subject; }
        }
    }

    public class OutlookCalendarHeader : OutlookSyncHeader {
        public OutlookCalendarHeader() {
            // This default means a header whose StartDate is never set still gives a fixed tick
            // value in its subject key.
            StartDate = Constants.SqlMinimumDateTime;
        }

        public string MessageId { get; set; }

        public string Subject { get; set; }

        public DateTime StartDate { get; set; }

        /// <summary>
        /// Adds the trimmed MessageId, then "Subject|Ticks"; for example, subject " Sync " at 500
        /// ticks gives "Sync|500". Null or empty fields add nothing, so the list may be empty.
        /// </summary>
        protected override IList<string> GetAdditionalKeys() {
            var keys = new List<string>();

            if (!string.IsNullOrEmpty(MessageId)) {
                keys.Add(MessageId.Trim());
            }

            if (!string.IsNullOrEmpty(Subject)) {
                keys.Add(string.Format("{0}|{1}",
                    Subject.Trim(), StartDate.Ticks));
            }

            return keys;
        }
    }

    public class ContactSyncItem : OutlookSyncEntity {
        public PELDEBEX.ServerCluster.Client.ContactLong ContactLong { get; set; }
        public PELDEBEX.ServerCluster.Client.CompanyLong CompanyLong { get; set; }

        public override string DisplayTitle {
            get { return ReferenceEquals(ContactLong, null) ? null : ContactLong.Contact.ToString(); }
        }

        private Guid m_id;

        /// <summary>
        /// The stored m_id is returned only while ContactLong is null; once it is set, its
        /// contact's Id wins and the setter's value is hidden.
        /// </summary>
        public Guid Id {
            get {
                return ReferenceEquals(ContactLong, null)
                    ? m_id
                    : ContactLong.Contact.Id;
            }
            set { m_id = value; }
        }
    }
}
