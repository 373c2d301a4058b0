// Stand-in for the CRM server's e-mail services (EmailDB, EmailFileTransferImpl,
// BinaryFileTransferImpl, ItemNewDB) over the in-memory store: e-mails kept as .eml bytes (see README).
namespace PELDEBEX.Client.Access.Proxy
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using PELDEBEX.Library.Chilkat;
    using PELDEBEX.Library.CommonLibrary;
    using PELDEBEX.ServerCluster.Common;
    using PELDEBEX.ServerCluster.Email;

    public class EmailDB
    {
        private static ServerStore S
        {
            get { return ServerProvider.Store; }
        }

        // Upsert by Id. A header with an empty Id belongs to the e-mail that UploadFile created
        // with its Outlook entry id: it takes that e-mail's id, and the e-mail's server time
        // becomes the header's LastSync, so the new pair reads as in step.
        public void SaveOrUpdateEmailItemHeaders(IEnumerable<EmailHeaderLong> headers)
        {
            foreach (EmailHeaderLong header in headers)
            {
                if (header.Id == Guid.Empty)
                {
                    EmailRecord uploaded = S.Emails.Values.LastOrDefault(r => r.AwaitingHeader && r.OutlookEntryId == header.OutlookEntryId);
                    if (uploaded == null)
                    {
                        continue;
                    }
                    uploaded.AwaitingHeader = false;
                    uploaded.LastModified = header.LastSync;
                    header.Id = uploaded.Item.Id;
                }
                S.EmailHeaders.Save(header);
            }
        }

        public IList<EmailHeaderLong> LoadAllEmailItemHeaders()
        {
            return S.Emails.Keys.Select(id => View(id, true)).Where(h => h != null).ToList();
        }

        public EmailHeaderLong LoadEmailItemHeader(Guid id)
        {
            return View(id, false);
        }

        public void DeleteEmailItemHeader(EmailHeaderLong header)
        {
            S.EmailHeaders.Delete(header);
        }

        public EmailLong Read(Guid id, bool withDetails, bool withBody)
        {
            EmailRecord record;
            return S.Emails.TryGetValue(id, out record) ? new EmailLong() { Email = Copy.Deep(record.Item) } : null;
        }

        // Soft delete.
        public void Delete(Guid emailId)
        {
            EmailRecord record = S.Emails[emailId];
            if (!record.Deleted)
            {
                record.Deleted = true;
                record.LastModified = S.Now();
            }
        }

        private static EmailHeaderLong View(Guid id, bool listing)
        {
            EmailRecord record;
            S.Emails.TryGetValue(id, out record);
            EmailHeaderLong header = S.EmailHeaders.Get(id, listing && record != null && !record.Deleted);
            if (header != null && record != null)
            {
                header.MessageId = record.MessageId;
                header.LastModified = record.LastModified;
                header.IsDeleted = record.Deleted;
                if (header.UserId == Guid.Empty)
                {
                    header.UserId = record.UserId;
                }
                header.Keys = new List<string>();
                if (!string.IsNullOrEmpty(record.MessageId))
                {
                    header.Keys.Add(record.MessageId.Trim());
                }
            }
            return header;
        }
    }

    public class EmailFileTransferImpl
    {
        // Creates one server e-mail per .eml entry of the zip, from the ids the file carries;
        // returns the new e-mails' ids.
        public Guid[] UploadFile(string zipPath)
        {
            ServerStore s = ServerProvider.Store;
            List<Guid> ids = new List<Guid>();
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)))
                {
                    string path = Path.Combine(ServerStore.TempDir(), Guid.NewGuid().ToString() + ".eml");
                    try
                    {
                        entry.ExtractToFile(path);
                        EmailRecord record = new EmailRecord() { Eml = File.ReadAllBytes(path), AwaitingHeader = true };
                        using (EmailMsg message = new EmailMsg(path))
                        {
                            record.Item = new EmailItem() { Id = Guid.NewGuid(), BinaryFileId = Guid.NewGuid(), Subject = message.Subject };
                            record.UserId = message.UserId == Guid.Empty ? ServerStore.LoginUserId : message.UserId;
                            record.Direction = message.EmailDirection;
                            record.OutlookEntryId = message.OutlookEntryId;
                            record.OutlookFolderId = message.OutlookFolderId;
                            record.OutlookStoreId = message.OutlookStoreId;
                            record.MessageId = message.MessageId;
                        }
                        record.LastModified = s.Now();
                        s.Emails[record.Item.Id] = record;
                        ItemDirection list = record.Direction == EmailDirection.Incoming ? ItemDirection.Inbox : ItemDirection.Sent;
                        s.ItemNews.Add(new ItemNew(record.UserId, ItemType.Email, record.Item.Id, list, true, false));
                        ids.Add(record.Item.Id);
                    }
                    finally
                    {
                        File.Delete(path);
                    }
                }
            }
            return ids.ToArray();
        }
    }

    public class BinaryFileTransferImpl
    {
        // Writes the e-mail's .eml to a new temp file and returns its path; null when there is no such file.
        public string DownloadFromServerToClient(Guid binaryFileId)
        {
            EmailRecord record = ServerProvider.Store.Emails.Values.FirstOrDefault(r => r.Item.BinaryFileId == binaryFileId);
            return record == null ? null : ServerStore.WriteTempFile(record.Eml, ".eml");
        }
    }

    public class ItemNewDB
    {
        // The user's Inbox (or Sent) record of the e-mail with that file, or null.
        public ItemNew Read(Guid binaryFileId, ItemType itemType, Guid userId, ItemDirection direction)
        {
            ServerStore s = ServerProvider.Store;
            EmailRecord record = s.Emails.Values.FirstOrDefault(r => r.Item.BinaryFileId == binaryFileId);
            if (record == null)
            {
                return null;
            }
            ItemNew found = s.ItemNews.FirstOrDefault(n => n.ItemId == record.Item.Id && n.ItemType == itemType && n.UserId == userId && n.Direction == direction);
            return found == null ? null : Copy.Deep(found);
        }

        // Seeding entry: lists an e-mail (by its id) in one more user list, e.g. Sent as well as Inbox.
        public void Insert(ItemNew itemNew)
        {
            ServerProvider.Store.ItemNews.Add(Copy.Deep(itemNew));
        }
    }
}
