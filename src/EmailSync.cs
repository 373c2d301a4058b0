/*
 * Synchronises e-mail between Outlook folders, read through the Redemption library, and the
 * server's e-mail store. Each pass first calls GetOutlookAndInfoFloHeaders to collect lightweight
 * headers from both sides, linked by Outlook entry id. It then moves, links or deletes whole
 * messages through the add, load and delete overrides. Outlook messages headed for the server are
 * written as temporary .eml files and queued by Guid. UploadEmailFiles then zips the queue,
 * uploads it, saves the queued headers and clears the queue, either at 100 entries or when
 * OnCommitDestListsCompleted runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PELDEBEX.ServerCluster.Sync;
using PELDEBEX.ServerCluster.Sync.Outlook;
using PELDEBEX.ServerCluster.Email;
using System.IO;
using Redemption;
using ADODB;
using PELDEBEX.Library.Common;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.Library.Redemption;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.Library.Chilkat;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
namespace PELDEBEX.Client.Outlook.Sync
{
    /// <summary>
    /// Outlook is the source side and the server the destination side. LoadConfig must supply
    /// Folders before any pass, because every folder loop here enumerates that list.
    /// </summary>
    public class EmailSync : OutlookSync<OutlookEmailHeader, EmailHeaderLong, OutlookEmailItem, EmailSyncItem>
    {
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Queue of server headers for Outlook messages not yet uploaded. Each key is also the file
        /// name of the matching "{key}.eml" under the temp path, which is how UploadEmailFiles
        /// finds the files.
        /// </summary>
        private readonly IDictionary<Guid, EmailHeaderLong> m_emailItemHeaderDictionary = new Dictionary<Guid, EmailHeaderLong>();
        /// <summary>
        /// Set as a side effect of the header scan when a configured default folder is opened. It
        /// stays null if no default incoming folder is configured or found, and
        /// AddInfoFloEntityToOutlook then skips the import into it.
        /// </summary>
        private RDOFolder m_rdoFolderIncomingDefault = null;
        private RDOFolder m_rdoFolderOutgoingDefault = null;
        private IList<Folder> m_folders;
        public IList<Folder> Folders
        {
            get { return m_folders; }
            private set { m_folders = value; }
        }
        /// <summary>
        /// Replaces the sync settings and folder list wholesale. A later header scan only refreshes
        /// the default folder fields when it opens a default folder, so one set by an earlier scan
        /// stays in place otherwise.
        /// </summary>
        public void LoadConfig(SyncConfig config, IList<Folder> folders)
        {
            this.SyncConfig = config;
            this.Folders = folders;
        } 
        /// <summary>
        /// A null header logs as an empty string. Ids go through GetIdLog, and both times use a
        /// fixed yyyyMMdd-HH:mm:ss pattern so log lines sort by time.
        /// </summary>
        protected override string GetHeaderSrcLog(OutlookEmailHeader header)
        {
            if (header == null) return "";
            return string.Format("Id={0}, Subject='{1}', Folder={2}, Store={3}, LastModified={4:yyyyMMdd-HH:mm:ss}, LastSync={5:yyyyMMdd-HH:mm:ss}, IsDeleted={6}",
                GetIdLog(header.OutlookEntryId), header.Subject, GetIdLog(header.OutlookFolderId), GetIdLog(header.OutlookStoreId),
                header.LastModified, header.LastSync, header.IsDeleted ? "True" : "False");
        }
        protected override string GetSrcName()
        {
            return "Outlook";
        }
        protected override string GetDestName()
        {
            return "InfoFlo";
        }
        protected override string GetEntityName()
        {
            return "email";
        }
        protected override string GetEntityNamePlural()
        {
            return "emails";
        }
        /// <summary>
        /// Fills both header lists. The server list comes back as loaded, including entries with no
        /// Outlook entry id. Only the lookup built from it leaves those out. Any failure on either
        /// side is logged and rethrown as an ApplicationException, so the caller never gets
        /// half-filled lists from an exception. A single bad Outlook row, however, is only logged
        /// and skipped.
        /// </summary>
        protected override void GetOutlookAndInfoFloHeaders(out IList<OutlookEmailHeader> outlookItemHeaders, out IList<EmailHeaderLong> emailItemHeaders)
        {
            Dictionary<string, EmailHeaderLong> emailItemHeaderDictionary;
            try
            {
                emailItemHeaders = ServerProvider.Server.EmailDB.LoadAllEmailItemHeaders();
                // Lookup by Outlook entry id, used below to copy the server's LastSyncExternal
                // onto the matching Outlook header. If two server headers share an id, the first
                // one loaded wins.
                emailItemHeaderDictionary = new Dictionary<string, EmailHeaderLong>();
                foreach (var emailItemHeader in emailItemHeaders)
                {
                    if (string.IsNullOrEmpty(emailItemHeader.OutlookEntryId)) continue;
                    if (emailItemHeaderDictionary.ContainsKey(emailItemHeader.OutlookEntryId)) continue;
                    emailItemHeaderDictionary.Add(emailItemHeader.OutlookEntryId, emailItemHeader);
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to get EmailItemHeader list from InfoFlo server!", ex);
                throw new ApplicationException("Failed to get EmailItemHeader list from InfoFlo server!", ex);
            }
            outlookItemHeaders = new List<OutlookEmailHeader>();
            try
            {
                foreach (var folder in this.Folders)
                {
                    // The store is unwrapped before use. Its account type decides below which MAPI
                    // query runs.
                    RDOStore rdoStore = OutlookObj.RdoSession.Stores.UnwrapStore(OutlookObj.RdoSession.Stores.GetStoreFromID(folder.StoreId));
                    bool isImap = rdoStore.StoreAccount != null && rdoStore.StoreAccount.AccountType == rdoAccountType.atIMAP;
                    // The folder is opened with modify access. A missing folder is logged and
                    // skipped so the other configured folders are still scanned.
                    RDOFolder rdoFolder = rdoStore.GetFolderFromID(folder.EntryId, MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY);
                    if (rdoFolder == null)
                    {
                        m_logger.ErrorFormat("RDOFolder Path='{0}', Id='{1}' does not exist!", folder.Path, GetIdLog(folder.EntryId));
                        continue;
                    }
                    RDOItems rdoItems = rdoFolder.Items;
                    // These defaults are the only folders AddInfoFloEntityToOutlook imports into.
                    // That call therefore depends on this scan having run first in the same pass.
                    if (folder.IsDefault)
                    {
                        if (folder.Type == FolderType.Incoming) m_rdoFolderIncomingDefault = rdoFolder;
                        else if (folder.Type == FolderType.Outgoing) m_rdoFolderOutgoingDefault = rdoFolder;
                    } 
                    string query;
                    // For IMAP stores the query adds a filter requiring one named property to
                    // equal zero. Rows that fail it are left out of the headers entirely, so they
                    // are neither synced nor seen as present.
                    if (isImap)
                        query = String.Format(
                            "SELECT EntryID, {0}, {1}, SentOn, Subject FROM Folder " +
                            "Where {2}=0", 
                            "\"http://schemas.microsoft.com/mapi/proptag/0x66700102\"",
                            "\"http://schemas.microsoft.com/mapi/proptag/0x1035001F\"",
                            "\"http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85780003\"");
                    else
                        query = String.Format(
                            "SELECT EntryID, {0}, {1}, SentOn, Subject FROM Folder",
                            "\"http://schemas.microsoft.com/mapi/proptag/0x66700102\"",
                            "\"http://schemas.microsoft.com/mapi/proptag/0x1035001F\""); 
                    // A single MAPI table query per folder reads only the columns needed for a
                    // header, instead of opening each message.
                    ADODB.Recordset recordset = (ADODB.Recordset)rdoItems.MAPITable.ExecSQL(query);
                    m_logger.DebugFormat("Executed MAPITable query: '{0}' on '{1}'!", query, rdoFolder.Name);
                    while (!recordset.EOF)
                    {
                                    // The try/finally around each row makes MoveNext run even on
                                    // the continue for an empty entry id or on an exception.
                                    // Without it the while loop would never reach EOF.
                                    try
                                    {
                            string entryId = OutlookObj.GetEntryId(recordset);
                                        if (string.IsNullOrEmpty(entryId)) continue;
                            OutlookEmailHeader outlookHeader = new OutlookEmailHeader();
                            outlookHeader.Id = entryId;
                                        outlookHeader.OutlookStoreId = folder.StoreId;
                                        outlookHeader.OutlookFolderId = rdoFolder.EntryID;
                            // SentOn is turned into UTC for LastModified. A null SentOn leaves
                            // LastModified at its default value.
                            if (recordset.Fields["SentOn"].Value != DBNull.Value)
                                outlookHeader.LastModified = ((DateTime)recordset.Fields["SentOn"].Value).ToUniversalTime();
                            // MessageId comes from this column when present. If the column is
                            // null, the Outlook entry id is used so that every header still has a
                            // non-empty key.
                            if (recordset.Fields["\"http://schemas.microsoft.com/mapi/proptag/0x1035001F\""].Value != DBNull.Value)
                            {
                                outlookHeader.MessageId = (string)
                                    recordset.Fields["\"http://schemas.microsoft.com/mapi/proptag/0x1035001F\""].Value;
                            }
                            else
                                outlookHeader.MessageId = outlookHeader.Id;
                            if (recordset.Fields["Subject"].Value != DBNull.Value) outlookHeader.Subject = (string)recordset.Fields["Subject"].Value;
                            EmailHeaderLong emailHeader;
                            // A server header with the same entry id supplies LastSync. Without a
                            // match LastSync stays at its default, so the Outlook message reads as
                            // never synced.
                            emailItemHeaderDictionary.TryGetValue(outlookHeader.Id, out emailHeader);
                            if (emailHeader != null) outlookHeader.LastSync = emailHeader.LastSyncExternal;
                            outlookItemHeaders.Add(outlookHeader);
                                    }
                                    catch (Exception ex)
                                    {
                                        m_logger.Error("Failed to create OutlookEmailHeader!", ex);
                                    }
                                    finally
                                    {
                                        recordset.MoveNext();
                                    } 
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to get email headers from Outlook store!", ex);
                throw new ApplicationException("Failed to get email headers from Outlook store!", ex);
            } 
        }
        /// <summary>
        /// Called once an Outlook message is linked to a server e-mail. The server header stores
        /// the destination's LastModified as LastSync and the source's LastModified as
        /// LastSyncExternal. The returned Outlook header has LastSync equal to LastModified, so the
        /// next pass sees no change. The saved server header is not returned.
        /// </summary>
        protected override OutlookEmailHeader AddOutlookHeader(OutlookEmailItem entitySrc, EmailHeaderLong headerDest)
        {
            headerDest = AddOrUpdateEmailItemHeader(headerDest.Id, entitySrc.Id, entitySrc.StoreId, entitySrc.FolderId, entitySrc.MessageId, headerDest.LastModified, entitySrc.LastModified);
            return new OutlookEmailHeader()
            {
                Id = entitySrc.Id,
                OutlookFolderId = entitySrc.FolderId,
                OutlookStoreId = entitySrc.StoreId,
                LastModified = entitySrc.LastModified,
                LastSync = entitySrc.LastModified
            };
        }
        /// <summary>
        /// The caller's header is changed in place to point at the Outlook message, and then the
        /// same values are persisted through AddOrUpdateEmailItemHeader.
        /// </summary>
        protected override void UpdateInfoFloHeader(EmailHeaderLong headerDest, OutlookEmailHeader headerSrc, DateTime lastModified)
        {
            headerDest.OutlookEntryId = headerSrc.Id;
            headerDest.OutlookFolderId = headerSrc.OutlookFolderId;
            headerDest.OutlookStoreId = headerSrc.OutlookStoreId;
            headerDest.LastSync = lastModified;
            headerDest.LastSyncExternal = headerSrc.LastSync;
            AddOrUpdateEmailItemHeader(headerDest.Id, headerDest.OutlookEntryId, headerDest.OutlookStoreId, headerDest.OutlookFolderId, headerDest.MessageId, headerDest.LastSync, 
                headerDest.LastSyncExternal);
        }
        /// <summary>
        /// A server e-mail paired with an Outlook mail by its message id changes nothing in
        /// Outlook; the link is written with both sides' times, so the pair reads as in step.
        /// </summary>
        protected override void UpdateOutlookHeader(OutlookEmailHeader headerSrc, EmailHeaderLong headerDest, DateTime lastModified)
        {
            AddOrUpdateEmailItemHeader(headerDest.Id, headerSrc.Id, headerSrc.OutlookStoreId, headerSrc.OutlookFolderId, headerSrc.MessageId, headerDest.LastSync, lastModified);
        }
        /// <summary>
        /// Load-modify-save by server e-mail id. If no header exists a new one is built; otherwise
        /// the Outlook ids and both sync times are overwritten. Either way a single-item list is
        /// saved. A save failure is logged with the header and rethrown, so callers never get back
        /// an unsaved header.
        /// </summary>
        private EmailHeaderLong AddOrUpdateEmailItemHeader(Guid emailId, string entryId, string storeId, string folderId, string messageId, DateTime lastSync, DateTime lastSyncExternal)
        {
            m_logger.DebugFormat("AddOrUpdateEmailItemHeader: EmailId='{0}', EntryId='{1}', LastSync='{2}', LastSyncExternal='{3}'", GetIdLog(emailId), GetIdLog(entryId), lastSync, lastSyncExternal);
            EmailHeaderLong emailItemHeader = ServerProvider.Server.EmailDB.LoadEmailItemHeader(emailId);
            if (emailItemHeader == null)
            {
                emailItemHeader = new EmailHeaderLong()
                {
                    Id = emailId,
                    OutlookEntryId = entryId,
                    OutlookStoreId = storeId,
                    OutlookFolderId = folderId,
                    LastSync = lastSync,
                    LastSyncExternal = lastSyncExternal
                };
            }
            else
            {
                emailItemHeader.OutlookEntryId = entryId;
                emailItemHeader.OutlookStoreId = storeId;
                emailItemHeader.OutlookFolderId = folderId;
                emailItemHeader.LastSync = lastSync;
                emailItemHeader.LastSyncExternal = lastSyncExternal;
            }
            try
            {
                ServerProvider.Server.EmailDB.SaveOrUpdateEmailItemHeaders(new List<EmailHeaderLong>() { emailItemHeader });
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to save or update email header from server! {0}", GetHeaderDestLog(emailItemHeader)), ex);
                throw new ApplicationException("Failed to save or update email header from server!", ex);
            }
            return emailItemHeader;
        }
        /// <summary>
        /// Only the Outlook entry id is set on the header handed to the delete call. Its other
        /// fields keep their defaults.
        /// </summary>
        protected override void DeleteOutlookHeader(OutlookEmailHeader headerSrc)
        {
            m_logger.DebugFormat("DeleteEmailItemHeader: {0}", GetHeaderSrcLog(headerSrc));
            EmailHeaderLong emailItemHeader = new EmailHeaderLong()
            {
                OutlookEntryId = headerSrc.Id
            };
            try
            {
                ServerProvider.Server.EmailDB.DeleteEmailItemHeader(emailItemHeader);
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Failed to delete email item header from InfoFlo! {0}", GetHeaderSrcLog(headerSrc));
                throw new ApplicationException("Failed to delete email item header from InfoFlo!", ex);
            }
        }
        /// <summary>
        /// The header is passed to the server delete exactly as given. Failures are logged and
        /// rethrown as an ApplicationException.
        /// </summary>
        protected override void DeleteInfoFloHeader(EmailHeaderLong headerDest)
        {
            m_logger.DebugFormat("DeleteEmailItemHeader: {0}", GetHeaderDestLog(headerDest));
            try
            {
                ServerProvider.Server.EmailDB.DeleteEmailItemHeader(headerDest);
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Failed to delete email item header from InfoFlo! {0}", GetHeaderDestLog(headerDest));
                throw new ApplicationException("Failed to delete email item header from InfoFlo!", ex);
            }
        }
        /// <summary>
        /// Loads the full message by entry id and store id. A lookup that throws and one that
        /// returns null both end in an ApplicationException, so callers always get a message or an
        /// exception.
        /// </summary>
        protected override OutlookEmailItem LoadEntityFromOutlook(OutlookEmailHeader headerSrc)
        {
            RDOMail rdoMail;
            try
            {
                rdoMail = OutlookObj.RdoSession.GetMessageFromID(headerSrc.OutlookEntryId, headerSrc.OutlookStoreId);
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to load RdoMail from Outlook store! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to load RdoMail from Outlook store!", ex);
            }
            if (rdoMail == null)
            {
                m_logger.ErrorFormat("RdoMail is null! {0}", GetHeaderSrcLog(headerSrc));
                throw new ApplicationException("RdoMail is null!");
            }
            // Direction comes from the first configured folder whose entry id matches the
            // message's parent folder. A folder typed Incoming gives Incoming; any other type
            // gives Outgoing. A message in no configured folder keeps the Incoming default. For
            // example, a parent matching an Outgoing folder yields Outgoing.
            EmailDirection direction = EmailDirection.Incoming;
            string entryId;
            foreach (var folder in this.Folders)
            {
                entryId = ((RDOFolder)rdoMail.Parent).EntryID;
                if (entryId == folder.EntryId)
                {
                    direction = (folder.Type == FolderType.Incoming) ? EmailDirection.Incoming : EmailDirection.Outgoing;
                    break;
                }
            }
            return new OutlookEmailItem(rdoMail, direction);
        }
        /// <summary>
        /// Reads the full server e-mail by header id and wraps it in a sync item. The two flags are
        /// passed to Read unchanged.
        /// </summary>
        protected override EmailSyncItem LoadEntityFromInfoFlo(EmailHeaderLong headerDest)
        {
            try
            {
                var emailItem = ServerProvider.Server.EmailDB.Read(headerDest.Id, true, false);  
                return new EmailSyncItem()
                {
                    EmailLong = emailItem
                };
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to load email item from InfoFlo! {0}", GetHeaderDestLog(headerDest)), ex);
                throw new ApplicationException("Failed to load email item from InfoFlo!", ex);
            }
        }
        /// <summary>
        /// Flushes any queued Outlook messages still below the batch limit once the destination
        /// lists are committed.
        /// </summary>
        protected override void OnCommitDestListsCompleted()
        {
            UploadEmailFiles();
        }
        /// <summary>
        /// Downloads the server's .eml by its binary file id, then decides the target folders. An
        /// inbox item record for the login user sends it to the default incoming folder, and a sent
        /// item record sends it to the default outgoing folder. With both, two copies are made and
        /// the incoming one is returned. If neither is made, for lack of records or default
        /// folders, this throws.
        /// </summary>
        protected override OutlookEmailItem AddInfoFloEntityToOutlook(EmailSyncItem entityDest)
        {
            string emlPath = ServerProvider.Server.BinaryFileTransferImpl.DownloadFromServerToClient(entityDest.EmailLong.Email.BinaryFileId);
            if (string.IsNullOrEmpty(emlPath) || !File.Exists(emlPath))
            {
                m_logger.ErrorFormat("Failed to download email file from InfoFlo! EmailItemId='{0}'", GetIdLog(entityDest.EmailLong.Email.BinaryFileId));
                throw new ApplicationException("Failed to download email file from InfoFlo!");
            }
            bool forIncomingFolder = ServerProvider.Server.ItemNewDB.Read(entityDest.EmailLong.Email.BinaryFileId, ItemType.Email, Global.Global.LoginUserId, ItemDirection.Inbox) != null;
            bool forOutgoingFolder = ServerProvider.Server.ItemNewDB.Read(entityDest.EmailLong.Email.BinaryFileId, ItemType.Email, Global.Global.LoginUserId, ItemDirection.Sent) != null;
            RDOMail rdoIn = null, rdoOut = null;
            if (forIncomingFolder && m_rdoFolderIncomingDefault != null)
            {
                // Each copy is created as a post item and filled by an RFC822 import, then marked
                // sent and saved so it lands as a finished message.
                rdoIn = m_rdoFolderIncomingDefault.Items.Add(rdoItemType.olPostItem);
                rdoIn.Import(emlPath, rdoSaveAsType.olRFC822);
                rdoIn.Sent = true;
                rdoIn.Save();
            }
            if (forOutgoingFolder && m_rdoFolderOutgoingDefault != null)
            {
                rdoOut = m_rdoFolderOutgoingDefault.Items.Add(rdoItemType.olPostItem);
                rdoOut.Import(emlPath, rdoSaveAsType.olRFC822);
                rdoOut.Sent = true;
                rdoOut.Save();
            }
            if (rdoIn != null)
                return new OutlookEmailItem(rdoIn, EmailDirection.Incoming);
            else if (rdoOut != null)
                return new OutlookEmailItem(rdoOut, EmailDirection.Outgoing);
            m_logger.ErrorFormat("Failed to add email to Outlook! EmailItemId='{0}'", GetIdLog(entityDest.EmailLong.Email.BinaryFileId));
            throw new ApplicationException("Failed to add email to Outlook!");
        }
        /// <summary>
        /// Turns an Outlook message into a queued upload rather than sending it at once. The
        /// returned sync item carries only the display title. The server e-mail itself appears only
        /// when UploadEmailFiles runs.
        /// </summary>
        protected override EmailSyncItem AddOutlookEntityToInfoFlo(OutlookEmailItem entitySrc)
        {
            EmailMsg emailMsg = null;
            try
            {
                // The same Guid names the temp file and keys the queue. UploadEmailFiles rebuilds
                // each file path from that key, so the two must stay equal.
                Guid id = Guid.NewGuid();
                string emlPath = Path.Combine(Global.Global.TempPath, string.Format("{0}.eml", id));
                
                entitySrc.Item.SaveAs(emlPath, rdoSaveAsType.olRFC822_Outlook);
                // If the first RFC822 save leaves an empty file, the message is saved again in the
                // Redemption RFC822 format over the same path.
                if (File.Exists(emlPath) && ((new FileInfo(emlPath)).Length == 0))
                {
                    entitySrc.Item.SaveAs(emlPath, rdoSaveAsType.olRFC822_Redemption);
                }

                emailMsg = new EmailMsg(emlPath);
                emailMsg.UserId = Global.Global.LoginUserId;
                emailMsg.EmailDirection = entitySrc.EmailDirection;
                emailMsg.OutlookEntryId = entitySrc.Item.EntryID;
                emailMsg.OutlookFolderId = ((RDOFolder)entitySrc.Item.Parent).EntryID;
                emailMsg.OutlookStoreId = entitySrc.Item.Store.EntryID;
                // A message without its own message id gets the Outlook entry id. The .eml is then
                // rewritten so the file carries the added user, direction, Outlook ids and message
                // id.
                if (string.IsNullOrEmpty(emailMsg.MessageId))
                {
                    emailMsg.MessageId = entitySrc.Item.EntryID;
                }
                emailMsg.SaveEmlToFile(emlPath);
                // Both sync times start at the message date, so the new link reads as in step on
                // both sides. The header has no server id here.
                EmailHeaderLong headerDest = new EmailHeaderLong()
                {
                    UserId = emailMsg.UserId,
                    OutlookEntryId = emailMsg.OutlookEntryId,
                    OutlookFolderId = emailMsg.OutlookFolderId,
                    OutlookStoreId = emailMsg.OutlookStoreId,
                    LastSync = emailMsg.EmailDate,
                    LastSyncExternal = emailMsg.EmailDate,
                    Type = SyncSourceType.Outlook
                };
                // The message object is disposed before the file check and before queuing. On a
                // later exception the catch block disposes it again.
                emailMsg.Dispose(); 
                if (!File.Exists(emlPath))
                {
                    m_logger.ErrorFormat("Failed to save RdoMail '{0}' to '{1}'!", GetIdLog(entitySrc.Item.EntryID), emlPath);
                    throw new ApplicationException("RdoMail save to local file failed!");
                } 
                m_emailItemHeaderDictionary[id] = headerDest;
                // The batch goes out when the queue reaches 100 entries, the count being greater
                // than 99. For example, the hundredth queued message triggers the upload and
                // leaves the queue empty.
                if (m_emailItemHeaderDictionary.Count > 99)
                {
                    UploadEmailFiles();
                } 
                return new EmailSyncItem()
                {
                    DisplayTitle = entitySrc.DisplayTitle
                }; 
            }
            catch (Exception ex)
            {
                if (emailMsg != null) emailMsg.Dispose();
                m_logger.Error(string.Format("Failed to add email item to InfoFlo! Id='{0}'", GetIdLog(entitySrc.Id)), ex);
                throw new ApplicationException("Failed to add email item to InfoFlo!", ex);
            }
        }
        /// <summary>
        /// Runs three steps in order: zip the queued .eml files, upload the zip, then save all
        /// queued headers in one call. Headers are saved only after the upload succeeds. A failure
        /// in any step is logged and rethrown as an ApplicationException. An empty queue returns at
        /// once.
        /// </summary>
        private void UploadEmailFiles()
        {
            if (m_emailItemHeaderDictionary.Count == 0) return;
            string uploadFile = null;
            try
            {
                // A fresh Guid file name keeps each batch's archive distinct inside the shared
                // temp folder.
                uploadFile = Path.Combine(Global.Global.TempPath, Guid.NewGuid().ToString() + ".sync.zip");
                try
                {
                    IList<ZipInputArg> fileList = new List<ZipInputArg>();
                    foreach (var id in m_emailItemHeaderDictionary.Keys)
                    {
                        string name = string.Format("{0}.eml", id);
                        string path = Path.Combine(Global.Global.TempPath, name);
                        ZipInputArg zipInputArg = new ZipInputArg(path, name);
                        fileList.Add(zipInputArg);
                    }
                    // A false result from compression is turned into an exception so that nothing
                    // is uploaded. The using block releases the zip library on either outcome.
                    using (ZipLib zipLib = new ZipLib())
                    {
                        bool ok = zipLib.CompressFiles(fileList, uploadFile);
                        if (!ok)
                            throw new ApplicationException("Email files compression failed");
                    }
                    m_logger.DebugFormat("Email files compressed to '{0}'!", uploadFile);
                }
                catch (Exception ex)
                {
                    m_logger.Error("Email files compression failed!", ex);
                    throw new ApplicationException("Email files compression failed", ex);
                }
                try
                {
                    ServerProvider.Server.EmailFileTransferImpl.UploadFile(uploadFile);
                    m_logger.DebugFormat("Email archive '{0}' uploaded to server!", uploadFile);
                }
                catch (Exception ex)
                {
                    m_logger.Error("Email files upload failed!", ex);
                    throw new ApplicationException("Email files upload failed!", ex);
                }
                try
                {
                    ServerProvider.Server.EmailDB.SaveOrUpdateEmailItemHeaders(m_emailItemHeaderDictionary.Values);
                }
                catch (Exception ex)
                {
                    m_logger.Error("Save email header failed!", ex);
                    throw new ApplicationException("Save email header failed!", ex);
                }
            }
            finally
            {
                // Runs on success and failure alike. The archive and every queued .eml are deleted
                // and the queue is cleared. After a failed step those headers are no longer queued
                // here.
                if (uploadFile != null) Disk.SafeDelete(uploadFile);
                // delete temporary email files
                foreach (var id in m_emailItemHeaderDictionary.Keys)
                {
                    string emailTempFileName = Path.Combine(Global.Global.TempPath, string.Format("{0}.eml", id));
                    Disk.SafeDelete(emailTempFileName);
                }
                m_emailItemHeaderDictionary.Clear();
            }
        }
        /// <summary>
        /// Headers already marked deleted are left alone. Otherwise a RemoveEmail event is raised
        /// with two requests for the same e-mail id, one for the inbox direction and one for the
        /// sent direction. The actual removal is done by whatever handles that event.
        /// </summary>
        protected override void DeleteEntityFromInfoFlo(EmailHeaderLong emailHeader, OutlookEmailHeader outlookItemHeader)
        {
            if (emailHeader.IsDeleted) return;
            try
            {
                RemoveEmailEventArgsList eventArgs = new RemoveEmailEventArgsList(new List<RemoveEmailEventArgs>() { 
                    new RemoveEmailEventArgs() { EmailItemId = emailHeader.Id, ItemDirection = ItemDirection.Inbox },
                    new RemoveEmailEventArgs() { EmailItemId = emailHeader.Id, ItemDirection = ItemDirection.Sent }
                });
                ModuleInfoCollection.DefaultModule.RaiseSupportedEvent("Email.Action.EventKeys.RemoveEmail", this, eventArgs);
                m_logger.DebugFormat("Deleted EmailItem '{0}' from InfoFlo!", GetIdLog(emailHeader.Id));
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to delete email item from InfoFlo! {0}", GetHeaderDestLog(emailHeader)), ex);
                throw new ApplicationException("Failed to delete email item from InfoFlo!", ex);
            }
        }
        /// <summary>
        /// The message is opened with modify access so that Delete can run on it. Lookup failures,
        /// a null result and delete failures each end in their own logged ApplicationException.
        /// </summary>
        protected override void DeleteEntityFromOutlook(OutlookEmailHeader headerSrc, EmailHeaderLong headerDest)
        {
            RDOMail rdoMail;
            try
            {
                rdoMail = OutlookObj.RdoSession.GetMessageFromID(headerSrc.OutlookEntryId, headerSrc.OutlookStoreId, MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY);
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to fetch RdoMail from Outlook store! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to fetch RdoMail from Outlook store!", ex);
            }
            if (rdoMail == null)
            {
                m_logger.ErrorFormat("RdoMail is null! {0}", GetHeaderSrcLog(headerSrc));
                throw new ApplicationException("RdoMail is null!");
            }
            try
            {
                rdoMail.Delete();
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to delete RdoMail from Outlook store! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to delete RdoMail from Outlook store!", ex);
            }
        } 
        /// <summary>
        /// A server e-mail may be deleted only if its stored store id and folder id both match one
        /// configured folder. For example, the right store with a folder outside Folders returns
        /// false.
        /// </summary>
        protected override Boolean AllowDeleteDest(EmailHeaderLong entityDest)
        {
            foreach (var folder in Folders)
            {
                if (entityDest.OutlookStoreId == folder.StoreId && entityDest.OutlookFolderId == folder.EntryId)
                    return true;
            } 
            return false;
        }
        protected override int GetAverageHeaderKeys()
        {
            return 2;
        }
    }
}
