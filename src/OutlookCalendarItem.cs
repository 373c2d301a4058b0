/*
 * Wraps an Outlook appointment for the sync engine, or holds only a subject when built from the
 * string constructor. Id, LastModified and FolderId read through Item, while DisplayTitle and
 * ToString fall back to the subject or an empty string when no item is held.
 */
using System;
using System.Reflection;
using Redemption;
using log4net;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Outlook.Sync
{
    /// <summary>
    /// Represents an additional layer for integration
    /// and/or compatibility with InfoFlo when sync'ing Outlook entries.
    /// </summary>
    public class OutlookCalendarItem : IOutlookSyncEntity
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Public Properties

        private string m_subject = null;

        public OutlookCalendarItem(RDOAppointmentItem item)
        {
            this.Item = item;
        }

        public RDOAppointmentItem Item { get; private set; }

        public string Id { get { return Item.EntryID; } }

        /// <summary>
        /// Converted to UTC to match the header times produced by the folder scan.
        /// </summary>
        public DateTime LastModified { get { return Item.LastModificationTime.ToUniversalTime(); } }

        public DateTime LastSync { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// Returns an empty string, and logs the error, when the parent cannot be read as an
        /// RDOFolder.
        /// </summary>
        public string FolderId
        {
            get
            {
                string folderId = string.Empty;

                try
                {
                    folderId = ((RDOFolder)Item.Parent).EntryID;
                }
                catch (Exception ex)
                {
                    m_logger.Error("Error on get folder id", ex);
                }

                return folderId;
            }
        }

        #endregion

        /// <summary>
        /// Leaves Item null. Used for items created on the Outlook side, where only the subject is
        /// known afterwards.
        /// </summary>
        public OutlookCalendarItem(string subject)
        {
            m_subject = subject;
        }

        public string DisplayTitle
        {
            get { return (Item == null) ? m_subject : Item.Subject; }
        }

        #region Public Methods

        public override string ToString()
        {
            if (Item != null)
                return string.Format("Id={0}, Subject={1}", Id, Item.Subject);
            else
                return string.Empty;
        }

        #endregion
    }
}
