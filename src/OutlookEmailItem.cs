/*
 * Wraps an Outlook mail item together with its direction for the sync engine. Folder ID, store ID
 * and message ID are read on each access from the item or its parent folder. Any read failure is
 * logged and returns an empty string instead of throwing, so callers must handle empty IDs.
 */
using System;
using System.Reflection;
using log4net;
using Redemption;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.Library.CommonLibrary;

namespace PELDEBEX.Client.Outlook.Sync
{
    /// <summary>
    /// Represents an additional layer for integration
    /// and/or compatibility with InfoFlo when sync'ing Outlook entries.
    /// </summary>
    public class OutlookEmailItem : IOutlookSyncEntity
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Public Properties

        public OutlookEmailItem(RDOMail item, EmailDirection direction)
        {
            this.Item = item;
            this.EmailDirection = direction;
        }

        public RDOMail Item { get; private set; }

        public string Id { get { return Item.EntryID; } }

        public DateTime LastModified { get { return Item.LastModificationTime.ToUniversalTime(); } }

        public EmailDirection EmailDirection { get; set; }

        public DateTime LastSync { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// An empty string means the parent was not readable as an RDOFolder. The error has already
        /// been logged.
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
                    m_logger.Error("Failed to retrieve Outlook email item folder id!", ex);
                }

                return folderId;
            }
        }

        /// <summary>
        /// Reads the store ID from the parent folder, not from the mail item. It falls back to an
        /// empty string on failure, the same way FolderId does.
        /// </summary>
        public string StoreId
        {
            get
            {
                string storeId = string.Empty;

                try
                {
                    storeId = ((RDOFolder)Item.Parent).StoreID;
                }
                catch (Exception ex)
                {
                    m_logger.Error("Error on get store id", ex);
                }

                return storeId;
            }
        }

        /// <summary>
        /// Prefers the internet message ID property. If that property is unset (DBNull), the entry
        /// ID stands in, so a value is still returned. Only an exception yields an empty string.
        /// </summary>
        public string MessageId
        {
            get
            {
                string messageId = string.Empty;

                try
                {
                    object messageIdValue = Item.get_Fields(Constants.OutlookConstants.proparam_emailitem_InternetMessageId);
                    if (messageIdValue != DBNull.Value)
                        messageId = (string)messageIdValue;
                    else
                        messageId = Item.EntryID;
                }
                catch (Exception ex)
                {
                    m_logger.Error("Error on get message id", ex);
                }

                return messageId;
            }
        }

        #endregion

        public string DisplayTitle
        {
            get { return Item.Subject; }
        }
    }
}
