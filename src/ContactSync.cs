/*
 * Synchronises contacts between configured Outlook folders, read through Redemption, and the
 * server contact database by overriding the hooks of the generic OutlookSync base. LoadConfig must
 * run first, since header loading walks Folders and AllowDeleteDest checks it.
 * GetOutlookAndInfoFloHeaders matches Outlook rows to server link headers by Outlook entry id and
 * also records the default folder, which AddInfoFloEntityToOutlook later needs to create items.
 * Contacts going to the server are mapped into contact, company, category and relation records.
 * Contacts going to Outlook are written field by field by the Build* helpers and then saved. The
 * link header stored for each pair holds the entry, store and folder ids plus two last-sync times.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using ADODB;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Global;
using PELDEBEX.Library.ClientLibrary;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Property;
using PELDEBEX.ServerCluster.Sync;
using PELDEBEX.ServerCluster.Sync.Outlook;
using Redemption;
using _Recordset = ADODB._Recordset;
using _IMAPITable = Redemption._IMAPITable;
using Email = PELDEBEX.ServerCluster.Property.EmailAddress;
using PhoneNumber = PELDEBEX.ServerCluster.Property.PhoneNumber;

#endregion

namespace PELDEBEX.Client.Outlook.Sync
{
    /// <summary>
    /// Contact-specific side of the generic sync; the type arguments fix the Outlook header, server
    /// header, Outlook entity and server entity types that the overrides below take and return.
    /// </summary>
    public class ContactSync : OutlookSync<OutlookContactHeader, ContactHeaderLong, OutlookContactItem, ContactSyncItem>
    {
        #region PRIVATE VARIABLES

        private static readonly log4net.ILog m_logger =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Folder flagged IsDefault, captured during header loading; new Outlook contacts are
        /// created in it, so it stays null until a header load has seen a default folder and keeps
        /// its last value across later loads that find none.
        /// </summary>
        private RDOFolder m_rdoFolderDefault;
        /// <summary>
        /// Configured folders to scan, set only through LoadConfig and read by header loading and
        /// AllowDeleteDest.
        /// </summary>
        private IList<Folder> m_folders;

        #endregion

        #region CONTRUCTORS

        /// <summary>
        ///     Constructor
        /// </summary>
        public ContactSync()
        {
        }

        #endregion

        #region PUBLIC PROPERTIES

        /// <summary>
        ///     Get and set the Folders (from server)
        /// </summary>
        public IList<Folder> Folders
        {
            get => m_folders; private set => m_folders = value;
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        ///     To load config from server
        /// </summary>
        /// <param name="config"></param>
        public void LoadConfig(SyncConfig config, IList<Folder> folders)
        {
            // Both must be set before any sync pass, because the folder loop and the delete check
            // dereference Folders.
            SyncConfig = config;
            Folders = folders;
        }

        #endregion

        #region OVERRIDED PROTECTED METHODS

        protected override string GetHeaderSrcLog(OutlookContactHeader header)
        {
            // A null header yields an empty string, so building log text never throws here.
            if (header == null) return "";

            // Missing name parts become empty strings, so a contact with only a last name logs as
            // a leading space followed by that name.
            var name = string.Format("{0} {1}", string.IsNullOrEmpty(header.FirstName) ? "" : header.FirstName,
                string.IsNullOrEmpty(header.LastName) ? "" : header.LastName);

            // Ids pass through GetIdLog, and both timestamps use the yyyyMMdd-HH:mm:ss pattern, so
            // a time of 14:05:09 prints as the eight-digit date, a dash, then 14:05:09.
            return string.Format("Id={0}, Name='{1}', Folder={2}, Store={3}, LastModified={4:yyyyMMdd-HH:mm:ss}, LastSync={5:yyyyMMdd-HH:mm:ss}, IsDeleted={6}",
                                 GetIdLog(header.OutlookEntryId),
                                 name,
                                 GetIdLog(header.OutlookFolderId),
                                 GetIdLog(header.OutlookStoreId),
                                 header.LastModified,
                                 header.LastSync,
                                 header.IsDeleted ? "True" : "False");
        }

        /// <summary>
        /// These four getters return fixed labels for the source side, the destination side and the
        /// entity kind, with no logic of their own.
        /// </summary>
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
            return "contact";
        }

        protected override string GetEntityNamePlural()
        {
            return "contacts";
        }

        protected override void GetOutlookAndInfoFloHeaders(out IList<OutlookContactHeader> outlookItemHeaders,
            out IList<ContactHeaderLong> contactHeaders)
        {
            // Maps an Outlook entry id to its server header, so each Outlook row can look up its
            // LastSync directly.
            Dictionary<string, ContactHeaderLong> contactHeadersDic;

            // Load contact headers from InfoFlo server
            try
            {
                // The full server list is returned through the out parameter, including headers
                // with no Outlook link; only the lookup dictionary is filtered.
                contactHeaders = ServerProvider.Server.ContactDB.LoadAllContactHeaders();

                contactHeadersDic = new Dictionary<string, ContactHeaderLong>();
                foreach (var contactHeader in contactHeaders)
                {
                    // Headers that are not linked to an Outlook item cannot be matched by entry
                    // id, so they stay out of the lookup.
                    if (string.IsNullOrEmpty(contactHeader.OutlookEntryId)) continue;
                    // When two server headers share an entry id, the first one loaded wins; later
                    // ones are skipped, so Add never throws on a duplicate key.
                    if (contactHeadersDic.ContainsKey(contactHeader.OutlookEntryId))
                    {
                        continue;
                    }

                    contactHeadersDic.Add(contactHeader.OutlookEntryId, contactHeader);
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading the server side aborts the whole pass as an
                // ApplicationException that wraps the original error.
                m_logger.Error("Failed to get ContactItemHeader list from InfoFlo server!", ex);
                throw new ApplicationException("Failed to get ContactItemHeader list from InfoFlo server!", ex);
            }

            // Load contact headers from Outlook

            outlookItemHeaders = new List<OutlookContactHeader>();
            try
            {
                // Each configured folder is scanned in turn; if Folders is null, the loop raises
                // here and the outer catch wraps the error.
                foreach (var folderRecord in Folders)
                {
                    // The store is resolved from the folder record's store id and unwrapped before
                    // the folder is opened with best-access and modify rights.
                    var rdoStore = OutlookObj.RdoSession.Stores.UnwrapStore(
                        OutlookObj.RdoSession.Stores.GetStoreFromID(folderRecord.StoreId));

                    var rdoFolder = rdoStore.GetFolderFromID(folderRecord.EntryId, MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY);
                    // A folder that does not resolve is logged and skipped, so the remaining
                    // folders still load.
                    if (rdoFolder == null)
                    {
                        m_logger.ErrorFormat("RDOFolder Path='{0}', Id='{1}' does not exist!", folderRecord.Path,
                            GetIdLog(folderRecord.EntryId));
                        continue;
                    }

                    RDOItems rdoItems = rdoFolder.Items;
                    // The default folder is remembered for AddInfoFloEntityToOutlook; if several
                    // records are flagged, the last one scanned wins.
                    if (folderRecord.IsDefault) m_rdoFolderDefault = rdoFolder;

                    // Query for header properties including email1-3 address...
                    // Set folder id to the one corresponds to our store, folder
                    string sql =
                        string.Format(
                            "SELECT EntryID, {0}, FirstName, LastName, MiddleName, Email1Address, Email2Address, Email3Address, LastModificationTime FROM Folder",
                            "\"http://schemas.microsoft.com/mapi/proptag/0x66700102\"");
                    // The table query reads only header columns (entry id, one property given by
                    // tag, names, three email addresses, modification time), and the result is
                    // walked as an ADO Recordset.
                    var records = (Recordset) rdoItems.MAPITable.ExecSQL(sql);
                    m_logger.DebugFormat("Executed MAPITable query: '{0}' on '{1}'!", sql, rdoFolder.Name);

                    // MoveNext sits in the finally block, so the cursor advances even when a row
                    // is skipped with continue or throws; without it the loop would revisit the
                    // same row forever.
                    while (!records.EOF)
                    {
                        try
                        {
                            // Rows without an entry id cannot be linked, so they are skipped, and
                            // the finally block still advances.
                            var entryId = OutlookObj.GetEntryId(records);
                            if (string.IsNullOrEmpty(entryId))
                            {
                                continue;
                            }

                            // The store id comes from the configured record and the folder id from
                            // the opened folder; the modification time is converted to UTC, as
                            // BuildContactItem also returns UTC times.
                            var header = new OutlookContactHeader
                                             {
                                                 Id = entryId,
                                                 OutlookStoreId = folderRecord.StoreId,
                                                 OutlookFolderId = rdoFolder.EntryID,
                                                 LastModified =
                                                     ((DateTime) records.Fields["LastModificationTime"].Value).
                                                     ToUniversalTime()
                                             };

                            // Name columns may hold DBNull, which cannot be cast to string, so
                            // each one is checked and left unset when missing.
                            if (records.Fields["FirstName"].Value != DBNull.Value)
                            {
                                header.FirstName = (string) records.Fields["FirstName"].Value;
                            }
                            if (records.Fields["LastName"].Value != DBNull.Value)
                            {
                                header.LastName = (string) records.Fields["LastName"].Value;
                            }
                            if (records.Fields["MiddleName"].Value != DBNull.Value)
                            {
                                header.MiddleName = (string) records.Fields["MiddleName"].Value;
                            }

                            // Addresses are appended in slot order and empty slots are skipped, so
                            // list positions need not match slot numbers: with slot 1 empty and
                            // slot 2 set, index 0 holds the Email2 address.
                            if (records.Fields["Email1Address"].Value != DBNull.Value)
                            {
                                header.EmailAddresses.Add((string) records.Fields["Email1Address"].Value);
                            }
                            if (records.Fields["Email2Address"].Value != DBNull.Value)
                            {
                                header.EmailAddresses.Add((string) records.Fields["Email2Address"].Value);
                            }
                            if (records.Fields["Email3Address"].Value != DBNull.Value)
                            {
                                header.EmailAddresses.Add((string) records.Fields["Email3Address"].Value);
                            }

                            ContactHeaderLong contactHeader;
                            // TryGetValue leaves contactHeader null when the entry is not linked on
                            // the server, so LastSync keeps its default for items never synced.
                            contactHeadersDic.TryGetValue(header.Id, out contactHeader);
                            if (contactHeader != null) header.LastSync = contactHeader.LastSyncExternal;

                            outlookItemHeaders.Add(header);
                        }
                        catch (Exception ex)
                        {
                            // A bad row is logged and dropped; the rest of the folder still loads.
                            m_logger.Error("Failed to create OutlookContactHeader!", ex);
                        }
                        finally
                        {
                            records.MoveNext();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside a single row, such as opening a store or running the query,
                // abort the Outlook side of the load.
                m_logger.Error("Failed to get contact headers from Outlook store!", ex);
                throw new ApplicationException("Failed to get contact headers from Outlook store!", ex);
            }
        }

        protected override OutlookContactHeader AddOutlookHeader(OutlookContactItem entitySrc, ContactHeaderLong contactHeader)
        {
            // Stores the link for a server contact just created from an Outlook item: lastSync
            // takes the server header's LastModified and lastSyncExternal takes the Outlook
            // item's.
            AddOrUpdateContactHeaderLong(contactHeader.Id, entitySrc.Id, entitySrc.StoreId, entitySrc.FolderId, contactHeader.LastModified, entitySrc.LastModified);

            // The returned header takes its ids and both times from the Outlook entity, so its
            // LastSync equals its LastModified.
            return new OutlookContactHeader
            {
                Id = entitySrc.Id,
                OutlookFolderId = entitySrc.FolderId,
                OutlookStoreId = entitySrc.StoreId,
                LastModified = entitySrc.LastModified,
                LastSync = entitySrc.LastModified
            };
        }

        protected override ContactHeaderLong AddInfoFloHeader(ContactSyncItem entityDest, OutlookContactHeader outlookHeader)
        {
            // Link for an Outlook item created from a server contact; it uses the same pairing as
            // AddOutlookHeader, with lastSync from the server contact's LastModifiedDate and
            // lastSyncExternal from the Outlook header.
            return AddOrUpdateContactHeaderLong(entityDest.Id, outlookHeader.Id, outlookHeader.OutlookStoreId,
                outlookHeader.OutlookFolderId, entityDest.ContactLong.Contact.LastModifiedDate, outlookHeader.LastModified);
        }

        protected override void UpdateOutlookHeader(OutlookContactHeader headerSrc, ContactHeaderLong headerDest, DateTime lastModified)
        {
            // One timestamp is written to the Outlook header's LastModified and LastSync and to
            // the server header's LastSyncExternal; the server header's own LastSync is stored
            // unchanged.
            headerSrc.LastModified = lastModified;

            headerSrc.LastSync = lastModified;
            headerDest.LastSyncExternal = lastModified;

            AddOrUpdateContactHeaderLong(headerDest.Id, headerSrc.Id, headerSrc.OutlookStoreId, headerSrc.OutlookFolderId,
                                     headerDest.LastSync, headerDest.LastSyncExternal);
        }

        protected override void UpdateInfoFloHeader(ContactHeaderLong headerDest, OutlookContactHeader headerSrc, DateTime lastModified)
        {
            // The Outlook link ids are copied first, because the stored record is built from
            // headerDest's fields.
            headerDest.OutlookEntryId = headerSrc.Id;
            headerDest.OutlookFolderId = headerSrc.OutlookFolderId;
            headerDest.OutlookStoreId = headerSrc.OutlookStoreId;

            // Here lastModified is the server-side time, while LastSyncExternal takes the Outlook
            // header's LastSync rather than its LastModified.
            headerDest.LastSync = lastModified;
            headerDest.LastSyncExternal = headerSrc.LastSync;

            AddOrUpdateContactHeaderLong(headerDest.Id, headerDest.OutlookEntryId, headerDest.OutlookStoreId,
                headerDest.OutlookFolderId,
                                     headerDest.LastSync, headerDest.LastSyncExternal);
        }

        protected override void DeleteOutlookHeader(OutlookContactHeader headerSrc)
        {
            m_logger.DebugFormat("DeleteContactHeaderLong: {0}", GetHeaderSrcLog(headerSrc));

            // OutlookEntryId is the only field set on the header passed to the delete call.
            var contactHeaderLong = new ContactHeaderLong {OutlookEntryId = headerSrc.Id};

            try
            {
                ServerProvider.Server.ContactDB.DeleteContactHeaders(contactHeaderLong);
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to delete contact header from server! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to delete contact header from server!", ex);
            }
        }

        /// <summary>
        /// Deletes the server link header passed in; as in DeleteOutlookHeader, a failure is logged
        /// with the header text and rethrown wrapped.
        /// </summary>
        protected override void DeleteInfoFloHeader(ContactHeaderLong headerDest)
        {
            m_logger.DebugFormat("DeleteContactHeaderLong: {0}", GetHeaderDestLog(headerDest));

            try
            {
                ServerProvider.Server.ContactDB.DeleteContactHeaders(headerDest);
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to delete contact header from server! {0}", GetHeaderDestLog(headerDest)), ex);
                throw new ApplicationException("Failed to delete contact header from server!", ex);
            }
        }

        /// <summary>
        /// Adds or updates the link header for a server contact id. An existing record gets its
        /// link ids and both times overwritten; otherwise a new record is built. Either way the
        /// record is saved and returned.
        /// </summary>
        private ContactHeaderLong AddOrUpdateContactHeaderLong(Guid contactId, string entryId, string storeId,
            string folderId,
                                               DateTime lastSync, DateTime lastSyncExternal)
        {
            m_logger.DebugFormat(
                "AddOrUpdateContactHeaderLong: ContactId='{0}', EntryId='{1}', LastSync='{2}', LastSyncExternal='{3}'",
                GetIdLog(contactId), GetIdLog(entryId), lastSync, lastSyncExternal);

            // Loading by contact id first keeps any other fields already stored on that record; a
            // newly built header carries only the id, the link ids and the times.
            var contactHeader = ServerProvider.Server.ContactDB.LoadContactHeader(contactId);
            if (contactHeader != null)
            {
                contactHeader.OutlookEntryId = entryId;
                contactHeader.OutlookStoreId = storeId;
                contactHeader.OutlookFolderId = folderId;

                contactHeader.LastSync = lastSync;
                contactHeader.LastSyncExternal = lastSyncExternal;
            }
            else
            {
                contactHeader = new ContactHeaderLong
                {
                    Id = contactId,
                    OutlookEntryId = entryId,
                    OutlookStoreId = storeId,
                    OutlookFolderId = folderId,
                    LastSync = lastSync,
                    LastSyncExternal = lastSyncExternal
                };
            }

            try
            {
                // A save failure propagates as an ApplicationException, so the calling header step
                // fails instead of continuing without a stored link.
                ServerProvider.Server.ContactDB.SaveOrUpdateContactHeaders(contactHeader);
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to save or update contact header from server! {0}", GetHeaderDestLog(contactHeader)), ex);
                throw new ApplicationException("Failed to save or update contact header from server!", ex);
            }

            return contactHeader;
        }


        /// <summary>
        ///     Load an item entity from Outlook
        /// </summary>
        /// <returns></returns>
        protected override OutlookContactItem LoadEntityFromOutlook(OutlookContactHeader headerOutlook)
        {
            // The item is opened by entry and store id with modify rights. A fetch error, a cast
            // to the contact type failing, or a null result is logged; the outer catch then
            // rewraps it, so callers get one ApplicationException whose inner exception is the
            // first wrapper.
            try
            {
                RDOContactItem rdoContact;
                try
                {
                    rdoContact =
                        (RDOContactItem) OutlookObj.RdoSession.GetMessageFromID(
                            headerOutlook.OutlookEntryId, headerOutlook.OutlookStoreId,
                            MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY);
                }
                catch (Exception ex)
                {
                    m_logger.Error(string.Format("Failed to fetch RDOContactItem '{0}' from Outlook store!",
                        GetIdLog(headerOutlook.Id)), ex);
                    throw new ApplicationException("Failed to fetch RDOContactItem from Outlook store!", ex);
                }

                if (rdoContact == null)
                {
                    m_logger.ErrorFormat("Failed to fetch RDOContactItem '{0}' from Outlook store!",
                        GetIdLog(headerOutlook.Id));
                    throw new ApplicationException("RDOContactItem is null!");
                }

                return new OutlookContactItem(rdoContact);
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to load RDOContactItem from Outlook store! {0}", GetHeaderSrcLog(headerOutlook)), ex);
                throw new ApplicationException("Failed to load RDOContactItem from Outlook store!", ex);
            }
        }

        /// <summary>
        /// Creates server records from one Outlook contact. A non-empty company name finds or
        /// creates a company, and a first or last name creates a new contact linked to that company
        /// and its categories. The result is null when no contact was made (an item with only a
        /// company name), even though the company changes are already saved.
        /// </summary>
        protected override ContactSyncItem AddOutlookEntityToInfoFlo(OutlookContactItem entitySrc)
        {
            try
            {
                var contact = new ContactSyncItem();

                var outlookContact = entitySrc.Item;

                var hasCompany = false;
                var hasContact = false;

                // A contact needs a first or last name, while company handling depends only on
                // CompanyName, so an item can trigger either, both or neither.
                if (!string.IsNullOrEmpty(outlookContact.FirstName) || !string.IsNullOrEmpty(outlookContact.LastName))
                    hasContact = true;
                if (!string.IsNullOrEmpty(outlookContact.CompanyName)) hasCompany = true;

                var companyId = Guid.Empty;

                if (hasCompany)
                {
                    // The trimmed name is looked up and the first returned id is used when several
                    // companies share it; no match leaves companyId empty, which leads to a new
                    // company.
                    var name = outlookContact.CompanyName.Trim();
                    var matchedList = Shared.CompanyDB.GetCompaniesFromName(name);

                    if (matchedList.Count > 0) companyId = matchedList[0];

                    // The main company phone and all contact addresses are gathered before
                    // branching, because both the merge path and the create path use them.
                    var phone = GetCompanyPhone(outlookContact);
                    var addresses = GetPostAddresses(outlookContact);

                    if (companyId != Guid.Empty)
                    {
                        // contact.CompanyLong is the same object that is merged and updated below,
                        // so it ends up holding the merged phones and addresses.
                        var company = Shared.CompanyDB.Read(companyId);
                        contact.CompanyLong = company;

                        var phones = new List<PhoneNumber>();
                        if (phone != null)
                        {
                            phones.Add(phone);
                            // The single main phone is put in front of the existing numbers unless
                            // an equal number is already there; see MergePhoneNumbers.
                            company.PhoneNumbers = MergePhoneNumbers(phones, company.PhoneNumbers);
                        }

                        var addrs = new List<PostAddress>();
                        if (addresses.Length > 0)
                        {
                            addrs.AddRange(addresses);
                            // All contact addresses, home and mailing included, are offered to the
                            // company; any that match an existing address by ToString are dropped.
                            company.PostAddresses = MergePostAddresses(addrs, company.PostAddresses);
                        }

                        // Homepage and comment are overwritten from the contact item, even when
                        // the Outlook values are empty.
                        company.Company.Homepage = outlookContact.WebPage;
                        // The conditional never calls Trim on a null body: a null or empty body is
                        // kept as it is, and anything else is trimmed.
                        company.Company.Comment = string.IsNullOrEmpty(outlookContact.Body)
                            ? outlookContact.Body
                            : outlookContact.Body.Trim();
                        Shared.CompanyDB.Update(this, company);
                    }
                    else
                    {
                        // A new company is owned by the logged-in user and starts with an empty
                        // business-entity array.
                        var company = new CompanyLong
                                          {
                                              Company = new Company(),
                                              OwnerEntity = new EntityBase(EntityType.User, Global.Global.LoginUserId),
                                              BusinessEntities = new EntityBase[0]
                                          };
                        company.Company.OwnerId = Global.Global.LoginUserId;
                        company.Company.CompanyName = name;

                        company.Company.Homepage = outlookContact.WebPage;
                        company.Company.Comment = string.IsNullOrEmpty(outlookContact.Body)
                            ? outlookContact.Body
                            : outlookContact.Body.Trim();
                        if (phone != null)
                            company.PhoneNumbers = new[] {phone};
                        // Every contact address is copied unfiltered here, unlike the new-company
                        // path in UpdateOutlookEntityToInfoFlo, which keeps only business-labelled
                        // ones.
                        company.PostAddresses = addresses;

                        // The inserted company is read back, so the sync item holds the stored
                        // version with its assigned id.
                        companyId = Shared.CompanyDB.Insert(this, company);
                        company = Shared.CompanyDB.Read(companyId);
                        contact.CompanyLong = company;
                    }

                    // Categories are linked to the company whether it was found or created;
                    // LinkCategory logs and swallows its own errors.
                    LinkCategory(outlookContact, EntityType.Company, companyId);
                }

                if (hasContact)
                {
                    // Names are trimmed, but a null name stays null; middle name, job title and
                    // title are copied untrimmed.
                    var first = outlookContact.FirstName != null ? outlookContact.FirstName.Trim() : null;
                    var last = outlookContact.LastName != null ? outlookContact.LastName.Trim() : null;

                    var contactItem = new ContactLong
                                          {
                                              Contact = new Contact(),
                                              OwnerEntity = new EntityBase(EntityType.User, Global.Global.LoginUserId)
                                          };

                    contactItem.Contact.FirstName = first;
                    contactItem.Contact.LastName = last;
                    contactItem.Contact.MiddleName = outlookContact.MiddleName;
                    contactItem.Contact.JobTitle = outlookContact.JobTitle;
                    // Outlook's Title field maps to the server's Prefix, and BuildContactItem maps
                    // it back the same way.
                    contactItem.Contact.Prefix = outlookContact.Title;

                    contactItem.Contact.Homepage = outlookContact.WebPage;
                    contactItem.Contact.Comment = string.IsNullOrEmpty(outlookContact.Body)
                        ? outlookContact.Body
                        : outlookContact.Body.Trim();
                    contactItem.Contact.OwnerId = Global.Global.LoginUserId;

                    // Emails, phones and addresses are rebuilt from the Outlook item, and business
                    // cards start empty.
                    contactItem.EmailAddresses = GetEmailAddresses(outlookContact);
                    contactItem.PhoneNumbers = GetPhoneNumbers(outlookContact);
                    contactItem.PostAddresses = GetPostAddresses(outlookContact);
                    contactItem.BusinessCards = new BusinessCardLong[0];

                    // Insert returns the new contact id, which the company relation, the category
                    // links and the read-back all use.
                    var contactId = Shared.ContactDB.Insert(this, contactItem);

                    if (companyId != Guid.Empty)
                    {
                        // The company is the left side of a primary relation and the contact the
                        // right, which is the side LoadEntityFromInfoFlo reads; Contains keeps the
                        // relation from being inserted twice.
                        var relation = new EntityRelationItem(EntityType.Company, companyId, EntityType.Contact, contactId,
                            EntityRelationType.Primary);
                        if (!Shared.EntityRelationDB.Contains(relation))
                            Shared.EntityRelationDB.Insert("OutlookToPELDEBEX", relation);
                    }

                    LinkCategory(outlookContact, EntityType.Contact, contactId);

                    // Reading back gives the stored contact with its server-assigned id, which the
                    // return check below tests.
                    contact.ContactLong = Shared.ContactDB.Read(contactId);
                }

                // Null unless a contact with a non-empty id was read back.
                return (contact.ContactLong == null || contact.ContactLong.Contact == null ||
                        contact.ContactLong.Contact.Id == Guid.Empty)
                           ? null
                           : contact;
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to add Outlook RDOContactItem to InfoFlo! Id='{0}'", GetIdLog(entitySrc.Id)), ex);
                throw new ApplicationException("Failed to add Outlook RDOContactItem to InfoFlo!", ex);
            }
        }

        /// <summary>
        /// Creates a new Outlook contact in the default folder captured during header loading, so a
        /// header load must have found a default folder first; otherwise the error is logged and
        /// wrapped. BuildContactItem fills and saves the item, and null is returned if it ends
        /// without an entry id.
        /// </summary>
        protected override OutlookContactItem AddInfoFloEntityToOutlook(ContactSyncItem entityDest)
        {
            try
            {
                var contactNew = entityDest.ContactLong;
                var rdoContact = (RDOContactItem) m_rdoFolderDefault.Items.Add(rdoItemType.olContactItem);

                BuildContactItem(rdoContact, contactNew, entityDest.CompanyLong);

                return rdoContact == null || rdoContact.EntryID == null ? null : new OutlookContactItem(
                    rdoContact);
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to add contact item to Outlook store! Id='{0}'", GetIdLog(entityDest.Id)), ex);
                throw new ApplicationException("Failed to add contact item to Outlook store!", ex);
            }
        }

        /// <summary>
        /// Deletes the server contact unless its header already marks it deleted, so a repeated
        /// delete does nothing; errors are logged and rethrown wrapped.
        /// </summary>
        protected override void DeleteEntityFromInfoFlo(ContactHeaderLong contactHeader, OutlookContactHeader outlookHeader)
        {
            if (!contactHeader.IsDeleted)
            {
                try
                {
                    Shared.ContactDB.Delete(this, contactHeader.Id);
                }
                catch (Exception ex)
                {
                    m_logger.Error(string.Format("Failed to delete contact item from InfoFlo! {0}", GetHeaderDestLog(contactHeader)), ex);
                    throw new ApplicationException("Failed to delete contact item from InfoFlo!", ex);
                }
            }
        }

        /// <summary>
        /// Overwrites an existing Outlook contact, opened by the header's entry and store id, with
        /// the server contact and its company, and returns the item's post-save UTC modification
        /// time from BuildContactItem.
        /// </summary>
        protected override DateTime UpdateInfoFloEntityToOutlook(ContactSyncItem entityDest, OutlookContactHeader srcHeader)
        {
            try
            {
                var contactNew = entityDest.ContactLong;

                var rdoContact =
                    (RDOContactItem) OutlookObj.RdoSession.GetMessageFromID(
                        srcHeader.OutlookEntryId, srcHeader.OutlookStoreId,
                        MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY);

                return BuildContactItem(rdoContact, contactNew, entityDest.CompanyLong);
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to update contact item to Outlook store! Id='{0}'", GetIdLog(entityDest.Id)), ex);
                throw new ApplicationException("Failed to update contact item to Outlook store!", ex);
            }
        }

        /// <summary>
        /// Pushes an Outlook contact's current values into an existing server contact and returns
        /// the contact's modification time afterwards. The company path matches
        /// AddOutlookEntityToInfoFlo, except that the body is copied untrimmed and a new company
        /// keeps only business-labelled addresses and is not read back.
        /// </summary>
        protected override DateTime UpdateOutlookEntityToInfoFlo(OutlookContactItem entitySrc, ContactHeaderLong destHeader)
        {
            try
            {
                // The stored contact is loaded first, so fields not mapped from Outlook keep their
                // values when it is updated.
                var contact = ServerProvider.Server.ContactDB.Read(destHeader.Id);
                // Default result, returned unchanged when the item has no first or last name and
                // the contact is not updated.
                var lastUpdate = contact.Contact.LastModifiedDate;

                var outlookContact = entitySrc.Item;

                var hasCompany = false;
                var hasContact = false;

                if (!string.IsNullOrEmpty(outlookContact.FirstName) || !string.IsNullOrEmpty(outlookContact.LastName))
                    hasContact = true;
                if (!string.IsNullOrEmpty(outlookContact.CompanyName)) hasCompany = true;

                var companyId = Guid.Empty;

                if (hasCompany)
                {
                    var name = outlookContact.CompanyName.Trim();
                    var matchedList = Shared.CompanyDB.GetCompaniesFromName(name);

                    if (matchedList.Count > 0) companyId = matchedList[0];

                    var phone = GetCompanyPhone(outlookContact);
                    var addresses = GetPostAddresses(outlookContact);

                    if (companyId != Guid.Empty)
                    {
                        var company = Shared.CompanyDB.Read(companyId);

                        var phones = new List<PhoneNumber>();
                        if (phone != null)
                        {
                            phones.Add(phone);
                            company.PhoneNumbers = MergePhoneNumbers(phones, company.PhoneNumbers);
                        }

                        var addrs = new List<PostAddress>();
                        if (addresses.Length > 0)
                        {
                            addrs.AddRange(addresses);
                            company.PostAddresses = MergePostAddresses(addrs, company.PostAddresses);
                        }

                        company.Company.Homepage = outlookContact.WebPage;
                        company.Company.Comment = outlookContact.Body;
                        Shared.CompanyDB.Update(this, company);
                    }
                    else
                    {
                        var company = new CompanyLong
                                          {
                                              Company = new Company(),
                                              OwnerEntity = new EntityBase(EntityType.User, Global.Global.LoginUserId),
                                              BusinessEntities = new EntityBase[0]
                                          };
                        company.Company.OwnerId = Global.Global.LoginUserId;
                        company.Company.CompanyName = name;

                        company.Company.Homepage = outlookContact.WebPage;
                        company.Company.Comment = outlookContact.Body;
                        if (phone != null)
                            company.PhoneNumbers = new[] {phone};
                        // Only addresses labelled "Business:" (case-insensitive) are copied onto a
                        // newly created company.
                        company.PostAddresses = addresses.Where(e => string.Compare(e.Label,"Business:",true) == 0).ToArray();

                        // The new company id is kept only for linking; the company itself is not
                        // read back here.
                        companyId = Shared.CompanyDB.Insert(this, company);
                    }

                    LinkCategory(outlookContact, EntityType.Company, companyId);
                }

                if (hasContact)
                {
                    var first = outlookContact.FirstName != null ? outlookContact.FirstName.Trim() : null;
                    var last = outlookContact.LastName != null ? outlookContact.LastName.Trim() : null;

                    // Mapped fields overwrite the loaded contact in place, so an empty or missing
                    // Outlook value clears the matching server field.
                    contact.Contact.FirstName = first;
                    contact.Contact.LastName = last;
                    contact.Contact.MiddleName = outlookContact.MiddleName;
                    contact.Contact.JobTitle = outlookContact.JobTitle;
                    contact.Contact.Prefix = outlookContact.Title;

                    contact.Contact.Homepage = outlookContact.WebPage;
                    contact.Contact.Comment = outlookContact.Body;
                    contact.Contact.OwnerId = Global.Global.LoginUserId;

                    // The lists are replaced wholesale rather than merged, so a number removed in
                    // Outlook also disappears from the server contact.
                    contact.EmailAddresses = GetEmailAddresses(outlookContact);
                    contact.PhoneNumbers = GetPhoneNumbers(outlookContact);
                    contact.PostAddresses = GetPostAddresses(outlookContact);
                    contact.BusinessCards = new BusinessCardLong[0];

                    Shared.ContactDB.Update(this, contact);

                    // LinkCategory only adds links, so a category removed in Outlook stays linked
                    // on the server.
                    LinkCategory(outlookContact, EntityType.Contact, destHeader.Id);

                    if (companyId != Guid.Empty)
                    {
                        var relation = new EntityRelationItem(EntityType.Company, companyId, EntityType.Contact, contact.Contact.Id,
                            EntityRelationType.Primary);
                        if (!Shared.EntityRelationDB.Contains(relation))
                            Shared.EntityRelationDB.Insert("OutlookToPELDEBEX", relation);
                    }

                    // Re-reading picks up the modification time set by the update, which becomes
                    // the result.
                    lastUpdate = Shared.ContactDB.Read(contact.Contact.Id).Contact.LastModifiedDate;
                }

                return lastUpdate;
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to update contact item to InfoFlo! Id='{0}'", GetIdLog(entitySrc.Id)), ex);
                throw new ApplicationException("Failed to update contact item to InfoFlo!", ex);
            }
        }

        /// <summary>
        /// Opens the Outlook item by entry and store id and deletes it; a fetch failure, a null
        /// item and a delete failure each raise an ApplicationException after logging the header.
        /// </summary>
        protected override void DeleteEntityFromOutlook(OutlookContactHeader headerSrc, ContactHeaderLong headerDest)
        {
            RDOMail rdoEntity;

            // Fetch using Redemption
            try
            {
                // Fetched as a plain RDOMail, so no contact cast is needed just to delete it.
                rdoEntity =
                    OutlookObj.RdoSession.GetMessageFromID(
                        headerSrc.OutlookEntryId, headerSrc.OutlookStoreId,
                        MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY);
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to fetch RDOContactItem from Outlook store! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to fetch RDOContactItem from Outlook store!", ex);
            }

            // Exception Escape
            if (rdoEntity == null)
            {
                m_logger.ErrorFormat("RDOContactItem from Outlook store is null! {0}", GetHeaderSrcLog(headerSrc));
                throw new ApplicationException("RDOContactItem from Outlook store is null!");
            }

            // Perform Delete on Outlook
            try
            {
                rdoEntity.Delete();
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to delete Outlook RDOContactItem from Outlook store! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to delete Outlook RDOContactItem from Outlook store!");
            }
        }

        /// <summary>
        /// True only when both the store id and the folder id of the server header match one
        /// configured folder; a contact linked to a folder missing from the list, or the same
        /// folder id under another store, gives false.
        /// </summary>
        protected override bool AllowDeleteDest(ContactHeaderLong entityDest)
        {
            return Folders.Any(e => entityDest.OutlookStoreId == e.StoreId && entityDest.OutlookFolderId == e.EntryId);
        }

        /// <summary>
        /// Builds the server-side sync item: the contact plus, when it has primary company
        /// relations, the company from the relation with the earliest timestamp.
        /// </summary>
        protected override ContactSyncItem LoadEntityFromInfoFlo(ContactHeaderLong headerInfoFlo)
        {
            try
            {
                var contact = ServerProvider.Server.ContactDB.Read(headerInfoFlo.Id);

                var companyRelations =
                    ServerProvider.Server.EntityRelationDB.ListAllRelations(EntityType.Contact, headerInfoFlo.Id,
                        EntityType.Company, EntityRelationType.Primary);

                var companyId = Guid.Empty;
                // Starting from DateTime.MaxValue, the strict less-than keeps the earliest
                // relation and ties keep the first listed; relations stamped 09:00 and 08:30 yield
                // the 08:30 company.
                var lastUpd = DateTime.MaxValue;
                foreach (var r in companyRelations)
                {
                    if (r.Timestamp < lastUpd)
                    {
                        // LeftId is the company side, matching how relations are inserted
                        // elsewhere in this file.
                        companyId = r.LeftId;
                        lastUpd = r.Timestamp;
                    }
                }

                // With no relation, companyId stays empty and the item carries no company;
                // BuildContactItem then clears the Outlook company name.
                var company = companyId == Guid.Empty ? null : ServerProvider.Server.CompanyDB.Read(companyId);

                return new ContactSyncItem {ContactLong = contact, Id = headerInfoFlo.Id, CompanyLong = company};
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to load ContactItem from InfoFlo! {0}", GetHeaderDestLog(headerInfoFlo)), ex);
                throw new ApplicationException("Failed to load ContactItem from InfoFlo!", ex);
            }
        }

        protected override int GetAverageHeaderKeys()
        {
            return 3;
        }

        /// <summary>
        /// Writes a server contact onto an Outlook item, saves it and returns its UTC modification
        /// time. Order matters: the contact's addresses are written first, then the company's
        /// default address overwrites the business street, city, state, postal code and country,
        /// but not the PO box.
        /// </summary>
        private DateTime BuildContactItem(RDOContactItem rdoItem, ContactLong contactLong,
            CompanyLong companyLong)
        {
            try
            {
                rdoItem.FirstName = contactLong.Contact.FirstName;
                rdoItem.MiddleName = contactLong.Contact.MiddleName;
                rdoItem.LastName = contactLong.Contact.LastName;
                rdoItem.Title = contactLong.Contact.Prefix;
                rdoItem.JobTitle = contactLong.Contact.JobTitle;
                rdoItem.WebPage = contactLong.Contact.Homepage;
                // Scalar fields are assigned unconditionally, so null server values clear the
                // matching Outlook fields.
                rdoItem.Body = contactLong.Contact.Comment;

                // Each Build helper blanks its fields first, so values removed on the server
                // vanish from Outlook.
                BuildEmailAddresses(contactLong, ref rdoItem);

                BuildPostAddresses(contactLong, ref rdoItem);

                BuildPhoneNumbers(contactLong, ref rdoItem);

                BuildCategories(contactLong, ref rdoItem);

                // Without a company, only the company name is cleared; the main company phone and
                // the business address keep what was there or what the helpers wrote.
                if (companyLong != null && companyLong.Company != null)
                {
                    rdoItem.CompanyName = companyLong.Company.CompanyName;

                    // Every default phone is written in turn, so when several are flagged the last
                    // one stays.
                    foreach (var phoneItem in companyLong.PhoneNumbers)
                    {
                        if (phoneItem.IsDefault) rdoItem.CompanyMainTelephoneNumber = phoneItem.ToString();
                    }

                    // Likewise, the last default company address wins and replaces the business
                    // address fields.
                    foreach (var postAddressItem in companyLong.PostAddresses)
                    {
                        if (postAddressItem.IsDefault)
                        {
                            rdoItem.BusinessAddressCity = postAddressItem.City;
                            rdoItem.BusinessAddressCountry = postAddressItem.Country;
                            rdoItem.BusinessAddressPostalCode = postAddressItem.PostalCode;
                            rdoItem.BusinessAddressState = postAddressItem.Province;
                            rdoItem.BusinessAddressStreet = postAddressItem.Street;
                        }
                    }
                }
                else
                {
                    rdoItem.CompanyName = null;
                }

                // Saving comes first, so the item has an entry id and a store-side modification
                // time to read.
                rdoItem.Save();

                // The item is reopened after saving, so LastModificationTime is read fresh from
                // the store; the local variable now points at the reopened object.
                rdoItem =
                    (RDOContactItem) OutlookObj.RdoSession.GetMessageFromID(
                        rdoItem.EntryID, rdoItem.Store.EntryID,
                        MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY);

                // Times not later than Constants.SqlMinimumDateTime are clamped to it and later
                // ones are converted to UTC; an unset DateTime.MinValue yields SqlMinimumDateTime.
                return rdoItem.LastModificationTime > Constants.SqlMinimumDateTime
                           ? rdoItem.LastModificationTime.ToUniversalTime()
                           : Constants.SqlMinimumDateTime;
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to build Outlook RDOContactItem!", ex);
                throw new ApplicationException("Failed to build Outlook RDOContactItem!", ex);
            }
        }

        /// <summary>
        /// Rewrites the Outlook category string from the contact's primary category relations,
        /// keeping only categories directly under the root whose header loads.
        /// </summary>
        private void BuildCategories(ContactLong contactLong, ref RDOContactItem rdoItem)
        {
            // Cleared first, so a contact without a qualifying category ends with an empty string.
            rdoItem.Categories = string.Empty;

            var categoryNames = new List<string>();

            var ids = Shared.EntityRelationDB.ListAllIds(EntityType.Contact, contactLong.Contact.Id,
                EntityType.Category_Deprecated, EntityRelationType.Primary);

            if (ids.Length > 0)
            {
                var root = Shared.CategoryDB.GetCategoryRoot();
                foreach (var id in ids)
                {
                    var item = Shared.CategoryDB.CategoryFromCategoryId(id);
                    // Nested categories are skipped; LinkCategory prefers top-level categories
                    // when linking by name.
                    if (item.ParentId == root.CategoryId)
                    {
                        var categoryHeader = ServerProvider.Server.CategoryDB.LoadCategoryHeader(item.CategoryId);
                        if (categoryHeader != null) categoryNames.Add(item.CategoryName);
                    }
                }
            }

            // Names are joined with a bare comma, the separator LinkCategory splits on; ["A","B"]
            // becomes "A,B".
            if (categoryNames.Count > 0) rdoItem.Categories = string.Join(",", categoryNames.ToArray());
        }

        /// <summary>
        /// Fills the three Outlook email slots. Labels "Email 1" to "Email 3", compared
        /// case-insensitively after trimming trailing colons, claim their slot first, and the rest
        /// fill empty slots in order. For example, "Work", "Email 2:" and an unlabelled address
        /// give slot 2 the second, slot 1 the first and slot 3 the third; addresses beyond three
        /// are dropped.
        /// </summary>
        private static void BuildEmailAddresses(ContactLong contactLong, ref RDOContactItem rdoItem)
        {
            // All slots are blanked, so stale addresses do not survive and the fallback pass can
            // test each slot for emptiness.
            rdoItem.Email1Address = rdoItem.Email2Address = rdoItem.Email3Address = string.Empty;

            var remainder = new List<Email>();

            var set1 = false;
            var set2 = false;
            var set3 = false;

            foreach (var email in contactLong.EmailAddresses)
            {
                // Unlabelled addresses wait for the fallback pass.
                if (string.IsNullOrEmpty(email.Label))
                {
                    remainder.Add(email);
                    continue;
                }

                // Once a slot is taken, a second address with the same label falls through to the
                // remainder.
                if (email.Label.TrimEnd(':').Equals("Email 1", StringComparison.CurrentCultureIgnoreCase) && !set1)
                {
                    rdoItem.Email1Address = email.Address;
                    set1 = true;
                }
                else if (email.Label.TrimEnd(':').Equals("Email 2", StringComparison.CurrentCultureIgnoreCase) && !set2)
                {
                    rdoItem.Email2Address = email.Address;
                    set2 = true;
                }
                else if (email.Label.TrimEnd(':').Equals("Email 3", StringComparison.CurrentCultureIgnoreCase) && !set3)
                {
                    rdoItem.Email3Address = email.Address;
                    set3 = true;
                }
                else
                {
                    remainder.Add(email);
                }
            }

            // The remainder goes to the first empty slot in the order 1, 2, 3; once all three are
            // full, further addresses are ignored.
            foreach (var email in remainder)
            {
                if (string.IsNullOrEmpty(rdoItem.Email1Address)) rdoItem.Email1Address = email.Address;
                else if (string.IsNullOrEmpty(rdoItem.Email2Address)) rdoItem.Email2Address = email.Address;
                else if (string.IsNullOrEmpty(rdoItem.Email3Address)) rdoItem.Email3Address = email.Address;
            }
        }

        /// <summary>
        /// Maps server phones onto the fixed Outlook phone fields. A recognised label, compared
        /// case-insensitively after trimming trailing colons, claims its field once, and everything
        /// else is placed afterwards.
        /// </summary>
        private void BuildPhoneNumbers(ContactLong peldebexContact, ref RDOContactItem rdoItem)
        {
            // Every field handled below is blanked first; the callback and company main numbers
            // are not in this list and keep their values.
            rdoItem.AssistantTelephoneNumber = rdoItem.BusinessTelephoneNumber = rdoItem.Business2TelephoneNumber =
                                               rdoItem.BusinessFaxNumber =
                                               rdoItem.CarTelephoneNumber = rdoItem.HomeTelephoneNumber =
                                               rdoItem.Home2TelephoneNumber = rdoItem.HomeFaxNumber = rdoItem.ISDNNumber =
                                               rdoItem.MobileTelephoneNumber = rdoItem.OtherTelephoneNumber =
                                               rdoItem.OtherFaxNumber = rdoItem.PagerNumber = rdoItem.PrimaryTelephoneNumber
                                                                                              =
                                               rdoItem.RadioTelephoneNumber = rdoItem.TelexNumber =
                                               rdoItem.TTYTDDTelephoneNumber = string.Empty;

            // Holds unlabelled and unrecognised phones, plus any phone whose field is already
            // taken, for the fallback pass.
            var remainder = new List<PhoneNumber>();

            // One flag per field, so only the first phone with a given label claims that field.
            var assistantSet = false;
            var businessSet = false;
            var business2Set = false;
            var businessFaxSet = false;
            var carSet = false;
            var homeSet = false;
            var home2Set = false;
            var homeFaxSet = false;
            var isdnSet = false;
            var mobileSet = false;
            var otherSet = false;
            var otherFaxSet = false;
            var pagerSet = false;
            var primarySet = false;
            var radioSet = false;
            var telexSet = false;
            var ttyTddSet = false;

            foreach (var phone in peldebexContact.PhoneNumbers)
            {
                if (string.IsNullOrEmpty(phone.Label))
                {
                    remainder.Add(phone);
                    continue;
                }

                // Labels written by GetPhoneNumbers end in a colon, which TrimEnd removes before
                // the comparison; "Work" and "Work 2" are accepted as aliases of the two business
                // fields.
                if (phone.Label.TrimEnd(':').Equals("Assistant", StringComparison.CurrentCultureIgnoreCase) &&
                    !assistantSet)
                {
                    rdoItem.AssistantTelephoneNumber = phone.ToString();
                    assistantSet = true;
                }
                else if (
                    (phone.Label.TrimEnd(':').Equals("Business", StringComparison.CurrentCultureIgnoreCase) ||
                     phone.Label.TrimEnd(':').Equals("Work", StringComparison.CurrentCultureIgnoreCase)) && !businessSet)
                {
                    rdoItem.BusinessTelephoneNumber = phone.ToString();
                    businessSet = true;
                }
                else if (
                    (phone.Label.TrimEnd(':').Equals("Business 2", StringComparison.CurrentCultureIgnoreCase) ||
                     phone.Label.TrimEnd(':').Equals("Work 2", StringComparison.CurrentCultureIgnoreCase)) && !business2Set)
                {
                    rdoItem.Business2TelephoneNumber = phone.ToString();
                    business2Set = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Business Fax", StringComparison.CurrentCultureIgnoreCase) &&
                         !businessFaxSet)
                {
                    rdoItem.BusinessFaxNumber = phone.ToString();
                    businessFaxSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Car", StringComparison.CurrentCultureIgnoreCase) && !carSet)
                {
                    rdoItem.CarTelephoneNumber = phone.ToString();
                    carSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Home", StringComparison.CurrentCultureIgnoreCase) && !homeSet)
                {
                    rdoItem.HomeTelephoneNumber = phone.ToString();
                    homeSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Home 2", StringComparison.CurrentCultureIgnoreCase) && !home2Set)
                {
                    rdoItem.Home2TelephoneNumber = phone.ToString();
                    home2Set = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Home Fax", StringComparison.CurrentCultureIgnoreCase) &&
                         !homeFaxSet)
                {
                    rdoItem.HomeFaxNumber = phone.ToString();
                    homeFaxSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("ISDN", StringComparison.CurrentCultureIgnoreCase) && !isdnSet)
                {
                    rdoItem.ISDNNumber = phone.ToString();
                    isdnSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Mobile", StringComparison.CurrentCultureIgnoreCase) &&
                         !mobileSet)
                {
                    rdoItem.MobileTelephoneNumber = phone.ToString();
                    mobileSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Other", StringComparison.CurrentCultureIgnoreCase) && !otherSet)
                {
                    rdoItem.OtherTelephoneNumber = phone.ToString();
                    otherSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Other Fax", StringComparison.CurrentCultureIgnoreCase) && !otherFaxSet)
                {
                    rdoItem.OtherFaxNumber = phone.ToString();
                    otherFaxSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Pager", StringComparison.CurrentCultureIgnoreCase) && !pagerSet)
                {
                    rdoItem.PagerNumber = phone.ToString();
                    pagerSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Primary", StringComparison.CurrentCultureIgnoreCase) &&
                         !primarySet)
                {
                    rdoItem.PrimaryTelephoneNumber = phone.ToString();
                    primarySet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Radio", StringComparison.CurrentCultureIgnoreCase) && !radioSet)
                {
                    rdoItem.RadioTelephoneNumber = phone.ToString();
                    radioSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("Telex", StringComparison.CurrentCultureIgnoreCase) && !telexSet)
                {
                    rdoItem.TelexNumber = phone.ToString();
                    telexSet = true;
                }
                else if (phone.Label.TrimEnd(':').Equals("TTY/TDD", StringComparison.CurrentCultureIgnoreCase) && !ttyTddSet)
                {
                    rdoItem.TTYTDDTelephoneNumber = phone.ToString();
                    ttyTddSet = true;
                }
                else
                {
                    // Labels with no field here, such as "Callback:" from GetPhoneNumbers or the
                    // "Company" label, end up in the remainder.
                    remainder.Add(phone);
                }
            }

            // Fallback order is Business, Business 2, Home, Home 2, and a fifth unplaced phone is
            // dropped; with Business already set, two unlabelled phones go to Business 2 and Home.
            foreach (var phone in remainder)
            {
                if (string.IsNullOrEmpty(rdoItem.BusinessTelephoneNumber))
                    rdoItem.BusinessTelephoneNumber = phone.ToString();
                else if (string.IsNullOrEmpty(rdoItem.Business2TelephoneNumber))
                    rdoItem.Business2TelephoneNumber = phone.ToString();
                else if (string.IsNullOrEmpty(rdoItem.HomeTelephoneNumber))
                    rdoItem.HomeTelephoneNumber = phone.ToString();
                else if (string.IsNullOrEmpty(rdoItem.Home2TelephoneNumber))
                    rdoItem.Home2TelephoneNumber = phone.ToString();
            }
        }

        /// <summary>
        /// Maps server addresses onto the four Outlook address blocks the same way as phones.
        /// Business (or Work), Home, Other and Mailing labels each claim their block once. The rest
        /// fill blocks whose combined address is still empty.
        /// </summary>
        private void BuildPostAddresses(ContactLong peldebexContact, ref RDOContactItem rdoItem)
        {
            // Only the four combined address properties are blanked, and the fallback pass tests
            // exactly those properties to find a free block.
            rdoItem.MailingAddress = rdoItem.OtherAddress = rdoItem.HomeAddress = rdoItem.BusinessAddress = string.Empty;

            var remainder = new List<PostAddress>();

            var businessSet = false;
            var homeSet = false;
            var otherSet = false;
            var mailingSet = false;

            foreach (var address in peldebexContact.PostAddresses)
            {
                if (string.IsNullOrEmpty(address.Label))
                {
                    remainder.Add(address);
                    continue;
                }

                if ((address.Label.TrimEnd(':').Equals("Business", StringComparison.CurrentCultureIgnoreCase) ||
                     address.Label.TrimEnd(':').Equals("Work", StringComparison.CurrentCultureIgnoreCase)) && !businessSet)
                {
                    rdoItem.BusinessAddressCity = address.City;
                    rdoItem.BusinessAddressState = address.Province;
                    rdoItem.BusinessAddressCountry = address.Country;
                    rdoItem.BusinessAddressPostalCode = address.PostalCode;
                    rdoItem.BusinessAddressStreet = address.Street;
                    // Additional is written to the PO box field; GetPostAddresses does not read
                    // the PO box back.
                    rdoItem.BusinessAddressPostOfficeBox = address.Additional;
                    businessSet = true;
                }
                else if (address.Label.TrimEnd(':').Equals("Home", StringComparison.CurrentCultureIgnoreCase) && !homeSet)
                {
                    rdoItem.HomeAddressCity = address.City;
                    rdoItem.HomeAddressState = address.Province;
                    rdoItem.HomeAddressCountry = address.Country;
                    rdoItem.HomeAddressPostalCode = address.PostalCode;
                    rdoItem.HomeAddressStreet = address.Street;
                    rdoItem.HomeAddressPostOfficeBox = address.Additional;
                    homeSet = true;
                }
                else if (address.Label.TrimEnd(':').Equals("Other", StringComparison.CurrentCultureIgnoreCase) && !otherSet)
                {
                    rdoItem.OtherAddressCity = address.City;
                    rdoItem.OtherAddressState = address.Province;
                    rdoItem.OtherAddressCountry = address.Country;
                    rdoItem.OtherAddressPostalCode = address.PostalCode;
                    rdoItem.OtherAddressStreet = address.Street;
                    rdoItem.OtherAddressPostOfficeBox = address.Additional;
                    otherSet = true;
                }
                else if (address.Label.TrimEnd(':').Equals("Mailing", StringComparison.CurrentCultureIgnoreCase) && !mailingSet)
                {
                    rdoItem.MailingAddressCity = address.City;
                    rdoItem.MailingAddressState = address.Province;
                    rdoItem.MailingAddressCountry = address.Country;
                    rdoItem.MailingAddressPostalCode = address.PostalCode;
                    rdoItem.MailingAddressStreet = address.Street;
                    rdoItem.MailingAddressPostOfficeBox = address.Additional;
                    mailingSet = true;
                }
                else
                {
                    remainder.Add(address);
                }
            }

            // The fallback order differs from the label order, trying Mailing before Other;
            // addresses left over once all four blocks are non-empty are dropped.
            foreach (var address in remainder)
            {
                if (string.IsNullOrEmpty(rdoItem.BusinessAddress))
                {
                    rdoItem.BusinessAddressCity = address.City;
                    rdoItem.BusinessAddressState = address.Province;
                    rdoItem.BusinessAddressCountry = address.Country;
                    rdoItem.BusinessAddressPostalCode = address.PostalCode;
                    rdoItem.BusinessAddressStreet = address.Street;
                    rdoItem.BusinessAddressPostOfficeBox = address.Additional;
                }
                else if (string.IsNullOrEmpty(rdoItem.HomeAddress))
                {
                    rdoItem.HomeAddressCity = address.City;
                    rdoItem.HomeAddressState = address.Province;
                    rdoItem.HomeAddressCountry = address.Country;
                    rdoItem.HomeAddressPostalCode = address.PostalCode;
                    rdoItem.HomeAddressStreet = address.Street;
                    rdoItem.HomeAddressPostOfficeBox = address.Additional;
                }
                else if (string.IsNullOrEmpty(rdoItem.MailingAddress))
                {
                    rdoItem.MailingAddressCity = address.City;
                    rdoItem.MailingAddressState = address.Province;
                    rdoItem.MailingAddressCountry = address.Country;
                    rdoItem.MailingAddressPostalCode = address.PostalCode;
                    rdoItem.MailingAddressStreet = address.Street;
                    rdoItem.MailingAddressPostOfficeBox = address.Additional;
                }
                else if (string.IsNullOrEmpty(rdoItem.OtherAddress))
                {
                    rdoItem.OtherAddressCity = address.City;
                    rdoItem.OtherAddressState = address.Province;
                    rdoItem.OtherAddressCountry = address.Country;
                    rdoItem.OtherAddressPostalCode = address.PostalCode;
                    rdoItem.OtherAddressStreet = address.Street;
                    rdoItem.OtherAddressPostOfficeBox = address.Additional;
                }
            }
        }

        /// <summary>
        /// Reads the Outlook address blocks in the order Home, Business, Other, Mailing, including
        /// a block only when its street is non-empty, so a block with a city but no street is
        /// ignored. The first included address becomes the default; with no home street, the
        /// business address is the default.
        /// </summary>
        private static PostAddress[] GetPostAddresses(RDOContactItem contact)
        {
            var contactAddress = new List<PostAddress>();
            if (!string.IsNullOrEmpty(contact.HomeAddressStreet))
            {
                var homeAddress = new PostAddress
                                      {
                                          City = contact.HomeAddressCity,
                                          Country = contact.HomeAddressCountry,
                                          Label = "Home:",
                                          PostalCode = contact.HomeAddressPostalCode,
                                          Province = contact.HomeAddressState,
                                          Street = contact.HomeAddressStreet,
                                          IsDefault = false
                                      };
                contactAddress.Add(homeAddress);
            }

            if (!string.IsNullOrEmpty(contact.BusinessAddressStreet))
            {
                var businessAddress = new PostAddress
                                          {
                                              City = contact.BusinessAddressCity,
                                              Country = contact.BusinessAddressCountry,
                                              Label = "Business:",
                                              PostalCode = contact.BusinessAddressPostalCode,
                                              Province = contact.BusinessAddressState,
                                              Street = contact.BusinessAddressStreet,
                                              IsDefault = false
                                          };
                contactAddress.Add(businessAddress);
            }

            if (!string.IsNullOrEmpty(contact.OtherAddressStreet))
            {
                var otherAddress = new PostAddress
                                       {
                                           City = contact.OtherAddressCity,
                                           Country = contact.OtherAddressCountry,
                                           Label = "Other:",
                                           PostalCode = contact.OtherAddressPostalCode,
                                           Province = contact.OtherAddressState,
                                           Street = contact.OtherAddressStreet,
                                           IsDefault = false
                                       };
                contactAddress.Add(otherAddress);
            }

            if (!string.IsNullOrEmpty(contact.MailingAddressStreet))
            {
                var mailingAddress = new PostAddress
                                         {
                                             City = contact.MailingAddressCity,
                                             Country = contact.MailingAddressCountry,
                                             Label = "Mailing:",
                                             PostalCode = contact.MailingAddressPostalCode,
                                             Province = contact.MailingAddressState,
                                             Street = contact.MailingAddressStreet,
                                             IsDefault = false
                                         };
                contactAddress.Add(mailingAddress);
            }

            if (contactAddress.Count != 0) contactAddress[0].IsDefault = true;
            return contactAddress.ToArray();
        }

        /// <summary>
        /// Collects each non-empty Outlook phone field, with a colon-terminated label, in a fixed
        /// order, and makes the first one present the default; the company main number is read by
        /// GetCompanyPhone instead.
        /// </summary>
        private static PhoneNumber[] GetPhoneNumbers(RDOContactItem item)
        {
            var contactNumber = new List<PhoneNumber>();
            if (!string.IsNullOrEmpty(item.AssistantTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.AssistantTelephoneNumber,
                    "Assistant:"));
            if (!string.IsNullOrEmpty(item.BusinessTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.BusinessTelephoneNumber,
                    "Business:"));
            if (!string.IsNullOrEmpty(item.Business2TelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.Business2TelephoneNumber,
                    "Business 2:"));
            if (!string.IsNullOrEmpty(item.BusinessFaxNumber))
                contactNumber.Add(GetPhoneNumber(item.BusinessFaxNumber, "Business Fax:"));
            if (!string.IsNullOrEmpty(item.CallbackTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.CallbackTelephoneNumber, "Callback:"));
            if (!string.IsNullOrEmpty(item.CarTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.CarTelephoneNumber, "Car:"));
            if (!string.IsNullOrEmpty(item.HomeTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.HomeTelephoneNumber, "Home:"));
            if (!string.IsNullOrEmpty(item.Home2TelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.Home2TelephoneNumber, "Home 2:"));
            if (!string.IsNullOrEmpty(item.HomeFaxNumber))
                contactNumber.Add(GetPhoneNumber(item.HomeFaxNumber, "Home Fax:"));
            if (!string.IsNullOrEmpty(item.ISDNNumber))
                contactNumber.Add(GetPhoneNumber(item.ISDNNumber, "ISDN:"));
            if (!string.IsNullOrEmpty(item.MobileTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.MobileTelephoneNumber, "Mobile:"));
            if (!string.IsNullOrEmpty(item.OtherTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.OtherTelephoneNumber, "Other:"));
            if (!string.IsNullOrEmpty(item.OtherFaxNumber))
                contactNumber.Add(GetPhoneNumber(item.OtherFaxNumber, "Other Fax:"));
            if (!string.IsNullOrEmpty(item.PagerNumber))
                contactNumber.Add(GetPhoneNumber(item.PagerNumber, "Pager:"));
            if (!string.IsNullOrEmpty(item.PrimaryTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.PrimaryTelephoneNumber,
                    "Primary:"));
            if (!string.IsNullOrEmpty(item.RadioTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.RadioTelephoneNumber, "Radio:"));
            if (!string.IsNullOrEmpty(item.TelexNumber))
                contactNumber.Add(GetPhoneNumber(item.TelexNumber, "Telex:"));
            if (!string.IsNullOrEmpty(item.TTYTDDTelephoneNumber))
                contactNumber.Add(GetPhoneNumber(item.TTYTDDTelephoneNumber,
                    "TTY/TDD:"));

            if (contactNumber.Count != 0) contactNumber[0].IsDefault = true;
            return contactNumber.ToArray();
        }

        /// <summary>
        /// Reads the three email slots, resolving Exchange entries to SMTP, then drops
        /// case-insensitive duplicates while keeping the earlier slot; two slots holding the same
        /// address in different case leave only the first. The first survivor becomes the default.
        /// </summary>
        private static Email[] GetEmailAddresses(RDOContactItem item)
        {
            var email1 = string.IsNullOrEmpty(item.Email1Address)
                             ? null
                             : GetEmailAddress(item.Email1Address, item.Email1AddressType,
                                 item.Email1EntryID, "Email 1:");
            var email2 = string.IsNullOrEmpty(item.Email2Address)
                             ? null
                             : GetEmailAddress(item.Email2Address, item.Email2AddressType,
                                 item.Email2EntryID, "Email 2:");
            var email3 = string.IsNullOrEmpty(item.Email3Address)
                             ? null
                             : GetEmailAddress(item.Email3Address, item.Email3AddressType,
                                 item.Email3EntryID, "Email 3:");

            var resultList = new List<Email>();
            // Lowercased addresses kept so far, compared with the current culture's ToLower.
            var duplicate = new List<string>();

            if (email1 != null && !duplicate.Contains(email1.Address.ToLower()))
            {
                duplicate.Add(email1.Address.ToLower());
                resultList.Add(email1);
            }

            if (email2 != null && !duplicate.Contains(email2.Address.ToLower()))
            {
                duplicate.Add(email2.Address.ToLower());
                resultList.Add(email2);
            }
            if (email3 != null && !duplicate.Contains(email3.Address.ToLower()))
            {
                duplicate.Add(email3.Address.ToLower());
                resultList.Add(email3);
            }

            if (resultList.Count != 0) resultList[0].IsDefault = true;
            return resultList.ToArray();
        }

        /// <summary>
        /// For type "EX", the address entry is opened by its entry id and its SMTP address replaces
        /// the stored one; other types keep the address as given. The label and a false IsDefault
        /// are set either way.
        /// </summary>
        private static Email GetEmailAddress(string address, string type, string entryId,
            string label)
        {
            if (type == "EX")
            {
                var addressEntry = OutlookObj.RdoSession.GetAddressEntryFromID(entryId, MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY);
                return new Email
                           {
                               Address = addressEntry.SMTPAddress,
                               IsDefault = false,
                               Label = label
                           };
            }

            return new Email
                       {
                           Address = address,
                           IsDefault = false,
                           Label = label
                       };
        }

        /// <summary>
        /// Parses the raw Outlook text with the client library and attaches the label;
        /// MergePhoneNumbers compares the parsed parts.
        /// </summary>
        private static PhoneNumber GetPhoneNumber(string phone, string label)
        {
            var number = PELDEBEX.Library.ClientLibrary.PhoneNumber.ParsePhoneNumber(phone);
            number.Label = label;
            return number;
        }

        /// <summary>
        /// Returns the company main number as a default phone labelled "Company" (no colon, unlike
        /// contact labels), or null when that field is empty.
        /// </summary>
        private static PhoneNumber GetCompanyPhone(RDOContactItem contact)
        {
            var companyPhones = new List<PhoneNumber>();
            if (!string.IsNullOrEmpty(contact.CompanyMainTelephoneNumber))
                companyPhones.Add(GetPhoneNumber(contact.CompanyMainTelephoneNumber, "Company"));

            if (companyPhones.Count != 0)
            {
                companyPhones[0].IsDefault = true;
                return companyPhones[0];
            }

            return null;
        }

        /// <summary>
        /// Returns the incoming phones not already present, followed by all existing phones.
        /// Equality uses area code, country code, number and extension and ignores label and
        /// default flag: incoming [X] against existing [Y, X'], where X' has X's parts, gives [Y,
        /// X'].
        /// </summary>
        private static PhoneNumber[] MergePhoneNumbers(IEnumerable<PhoneNumber> phoneNumbers, IEnumerable<PhoneNumber> existingPhones)
        {
            var resultPhones = phoneNumbers.Select(phone => new {phone, exists = existingPhones.Any(existing => existing.AreaCode == phone.AreaCode && existing.CountryCode == phone.CountryCode && existing.Number == phone.Number && existing.Extension == phone.Extension)})
                .Where(a => !a.exists).Select(a => a.phone).ToList();

            resultPhones.AddRange(existingPhones);
            return resultPhones.ToArray();
        }

        /// <summary>
        /// The same merge for addresses, with equality decided by comparing ToString output; new
        /// addresses come before existing ones.
        /// </summary>
        private static PostAddress[] MergePostAddresses(IEnumerable<PostAddress> addresses, IEnumerable<PostAddress> existingAddresses)
        {
            var resultAddresses = addresses.Select(a => new {a, exists = existingAddresses.Any(existing => existing.ToString() == a.ToString()) })
                .Where(a => !a.exists).Select(a => a.a).ToList();

            resultAddresses.AddRange(existingAddresses);
            return resultAddresses.ToArray();
        }

        /// <summary>
        /// Links each comma-separated Outlook category name to the given entity through a primary
        /// relation and only ever adds links. Any error is logged and swallowed, so category
        /// problems do not fail the contact or company sync.
        /// </summary>
        private static void LinkCategory(RDOContactItem contactItem, EntityType entityType, Guid entityId)
        {
            // Link category
            try
            {
                if (contactItem.Categories == null) return;
                // Split removes empty entries but does not trim, so "A, B" yields "A" and " B".
                var categoryNames = contactItem.Categories.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);

                foreach (var category in categoryNames)
                {
                    // A name with no matching category is skipped; no category is created.
                    var list = Shared.CommonDB.GetEntityItemsFromName(EntityType.Category_Deprecated, category, true);

                    if (list.Count == 0) continue;

                    CategoryItem prime = null;
                    var root = Shared.CategoryDB.GetCategoryRoot();
                    // Among categories with the same name, the loop stops at the first whose
                    // parent is the root, the same top-level rule BuildCategories applies.
                    foreach (var item in list)
                    {
                        prime = Shared.CategoryDB.CategoryFromCategoryId(item.Id);
                        if (prime.ParentId == root.CategoryId)
                        {
                            break;
                        }
                    }

                    if (prime == null)
                    {
                        continue;
                    }

                    var relation = new EntityRelationItem(EntityType.Category_Deprecated, prime.CategoryId, entityType,
                        entityId, EntityRelationType.Primary);
                    // Contains prevents a duplicate relation when the category is already linked.
                    if (!Shared.EntityRelationDB.Contains(relation))
                        Shared.EntityRelationDB.Insert("ContactSync", relation);
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("Error linking to category", ex);
            }
        }

        #endregion
    }
}
