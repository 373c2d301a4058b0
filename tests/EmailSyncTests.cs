/*
 * Exercises the two-way e-mail sync between the mock mailbox folders and the server's e-mail store
 * through ModuleHarness. Each test seeds Outlook items with AddMail and server e-mails with
 * AddServerEmail, then runs one or two SyncNow passes. It then reads both sides back: server
 * headers, stored .eml files and list entries, compared with folder contents. Each run's summary
 * is compared as a whole string built by Counts, so any change in the module's wording or counters
 * fails these tests. Every test builds its own harness, which resets the mailbox and server, so no
 * state carries from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MimeKit;

using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Default;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Library.Chilkat;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Email.Capture;

using Redemption;

using ClientGlobal = PELDEBEX.Client.Global.Global;

using Xunit;

namespace Tests
{
    public class EmailSyncTests
    {
        /// <summary>
        /// Field key under which AddMail stores an explicit Message-ID; the upload test shows the
        /// stored file keeps such an id, while a mail without one gets its EntryID as Message-ID.
        /// </summary>
        private const string MessageIdTag = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
        /// <summary>
        /// Named field AddMail sets when imapFlag is non-zero; the IMAP test shows a non-zero value
        /// here skips the item on an IMAP store but not on the Exchange store.
        /// </summary>
        private const string ImapFlagTag = "http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85780003";
        /// <summary>
        /// One fixed UTC send time, shared by Outlook items and uploaded .eml files, so seeded data
        /// is the same on every run.
        /// </summary>
        private static readonly DateTime Sent = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);

        #region Seeding and reading both sides

        /// <summary>
        /// Seeds one Outlook item as a post item, which is why only imported server e-mails are
        /// expected to have Sent set. Message-ID and flag are written only when given, so leaving
        /// them out means the fields are absent, not empty or zero.
        /// </summary>
        private static RDOMail AddMail(RDOFolder folder, string subject, string messageId = null, int imapFlag = 0)
        {
            RDOMail mail = folder.Items.Add(rdoItemType.olPostItem);
            mail.Subject = subject;
            mail.Body = subject + " body";
            mail.SentOn = Sent;
            if (messageId != null)
                mail.Fields[MessageIdTag] = messageId;
            if (imapFlag != 0)
                mail.Fields[ImapFlagTag] = imapFlag;
            mail.Save();
            return mail;
        }

        // Uploads one .eml as another client would: returns the new server e-mail's id.
        private static Guid AddServerEmail(string subject, EmailDirection direction, Guid? userId = null)
        {
            string temp = ClientGlobal.TempPath;
            // A fresh Guid name per call, so several uploads in one test never collide in the temp
            // folder.
            string eml = Path.Combine(temp, Guid.NewGuid() + ".eml");
            MimeMessage message = new MimeMessage();
            message.From.Add(new MailboxAddress("Sender", "sender@example.com"));
            message.Subject = subject;
            // The Message-ID is built from the subject without spaces, so a test can seed an
            // Outlook item with a matching id, as the "Known" case does.
            message.MessageId = subject.Replace(" ", "") + "@example.com";
            message.Date = new DateTimeOffset(Sent);
            message.Body = new TextPart("plain") { Text = subject + " body" };
            message.WriteTo(eml);
            // The .eml is reopened to stamp the owner and direction and written back over the same
            // path; a null userId means the logged-in user.
            using (EmailMsg msg = new EmailMsg(eml))
            {
                msg.UserId = userId ?? ClientGlobal.LoginUserId;
                msg.EmailDirection = direction;
                msg.SaveEmlToFile(eml);
            }
            // The upload takes a zip; with one file inside, Single expects exactly one new id and
            // throws on any other count.
            string zip = Path.Combine(temp, Guid.NewGuid() + ".zip");
            using (ZipLib zipLib = new ZipLib())
                zipLib.CompressFiles(new List<ZipInputArg>() { new ZipInputArg(eml, Path.GetFileName(eml)) }, zip);
            Guid id = ServerProvider.Server.EmailFileTransferImpl.UploadFile(zip).Single();
            // Both temp files are removed, so the temp-folder counts taken during a sync see only
            // the module's own files.
            File.Delete(eml);
            File.Delete(zip);
            return id;
        }

        /// <summary>
        /// A fresh read on every call; tests call it again after each sync rather than keep an
        /// older list.
        /// </summary>
        private static List<EmailHeaderLong> ServerHeaders()
        {
            return ServerProvider.Server.EmailDB.LoadAllEmailItemHeaders().ToList();
        }

        /// <summary>
        /// Loads the full e-mail item for a header id; its BinaryFileId leads to the stored file
        /// and the list entries.
        /// </summary>
        private static EmailItem ServerEmail(Guid id)
        {
            return ServerProvider.Server.EmailDB.Read(id, true, false).Email;
        }

        /// <summary>
        /// List entries are keyed by the e-mail's binary file id, not its item id, so the item is
        /// loaded first to get that id.
        /// </summary>
        private static bool Listed(Guid id, ItemDirection list)
        {
            return ServerProvider.Server.ItemNewDB.Read(ServerEmail(id).BinaryFileId, ItemType.Email, ClientGlobal.LoginUserId, list) != null;
        }

        // The server's stored .eml of the e-mail linked to that Outlook item.
        private static EmailMsg ServerFile(RDOMail mail)
        {
            // Finds the server e-mail by the Outlook EntryID the sync wrote on its header; Single
            // fails if the item was uploaded twice or not at all.
            EmailHeaderLong header = ServerHeaders().Single(x => x.OutlookEntryId == mail.EntryID);
            // The caller owns the returned EmailMsg and must dispose it.
            return new EmailMsg(ServerProvider.Server.BinaryFileTransferImpl.DownloadFromServerToClient(ServerEmail(header.Id).BinaryFileId));
        }

        /// <summary>
        /// A snapshot of the folder's items; callers reread after each sync.
        /// </summary>
        private static List<RDOMail> Mails(RDOFolder folder)
        {
            return folder.Items.Cast<RDOMail>().ToList();
        }

        /// <summary>
        /// Takes the one event carrying the e-mail summary and cuts off the event key plus the ": "
        /// the harness puts before each message, leaving the bare text; Single fails if the run
        /// reported the summary twice or not at all.
        /// </summary>
        private static string Done(List<string> events)
        {
            return events.Single(e => e.Contains("email sync done")).Substring(EventKeys.AccountSyncDone.Length + 2);
        }

        /// <summary>
        /// The arguments reach the placeholders out of order ({5} is updatedOutlook) and the first
        /// "updated" count is fixed at 0. For example, Counts(0, 0, 3, 0, 1, 1) expects "0 added, 0
        /// updated, 0 deleted" on the server side and "3 added, 1 updated, 0 deleted" in Outlook,
        /// with "1 failed".
        /// </summary>
        private static string Counts(int added, int deleted, int addedOutlook, int deletedOutlook, int failed, int updatedOutlook = 0)
        {
            return string.Format("Outlook email sync done: {0} added, 0 updated, {1} deleted in InfoFlo; {2} added, {5} updated, {3} deleted in Outlook; {4} failed.",
                added, deleted, addedOutlook, deletedOutlook, failed, updatedOutlook);
        }

        #endregion

        [Fact]
        public void SyncNowKeepsTheMailFoldersAndTheServerEmailsInStep()
        {
            // Two Outlook mails go up and two server e-mails come down, one of each direction.
            using (ModuleHarness h = new ModuleHarness(email: true))
            {
                RDOMail received = AddMail(h.Inbox, "Offer", "<offer@example.com>");
                RDOMail sent = AddMail(h.SentItems, "Reply");
                AddServerEmail("Server In", EmailDirection.Incoming);
                AddServerEmail("Server Out", EmailDirection.Outgoing);

                List<string> events = h.SyncNow();

                Assert.Equal(Counts(2, 0, 2, 0, 0), Done(events));
                List<EmailHeaderLong> headers = ServerHeaders();
                Assert.Equal(4, headers.Count);
                // After the first pass, every one of the four headers, uploaded or imported, is
                // linked to an Outlook item.
                Assert.All(headers, x => Assert.False(string.IsNullOrEmpty(x.OutlookEntryId)));
                Assert.Equal(new[] { "Offer", "Server In" }, Mails(h.Inbox).Select(m => m.Subject).OrderBy(s => s));
                Assert.Equal(new[] { "Reply", "Server Out" }, Mails(h.SentItems).Select(m => m.Subject).OrderBy(s => s));
                // Imported copies are marked Sent; only the two seeded items may be unsent.
                Assert.All(Mails(h.Inbox).Concat(Mails(h.SentItems)), m => Assert.True(m.Sent || m == received || m == sent));

                // A second pass finds everything linked, so all counts are zero and no duplicates
                // appear on either side.
                events = h.SyncNow();

                Assert.Equal(Counts(0, 0, 0, 0, 0), Done(events));
                Assert.Equal(4, ServerHeaders().Count);
                Assert.Equal(4, Mails(h.Inbox).Count + Mails(h.SentItems).Count);
            }
        }

        [Fact]
        public void UploadsInZipsOfAHundredAndFlushesTheRestBeforeImportingLeavingNoTempFiles()
        {
            using (ModuleHarness h = new ModuleHarness(email: true))
            {
                // 101 mails is one more than a zip holds, so the run sends one full zip and one
                // leftover.
                for (int i = 0; i < 101; i++)
                    AddMail(h.Inbox, "Mail " + i);
                AddServerEmail("Server In", EmailDirection.Incoming);
                // At each step: the e-mails on the server, those with a saved header, the files in the temp folder.
                Dictionary<int, int[]> seen = new Dictionary<int, int[]>();
                // Runs inside each progress event, keyed by its Current counter, and records the
                // server count, linked headers and temp files at that moment.
                EventModuleHandler observe = (key, sender, e) =>
                {
                    List<EmailHeaderLong> headers = ServerHeaders();
                    seen[((AccountSyncProgressArgs)e).Current] = new[] { headers.Count, headers.Count(x => !string.IsNullOrEmpty(x.OutlookEntryId)),
                        Directory.GetFiles(ClientGlobal.TempPath).Length };
                    return null;
                };
                // Registered only around this run and removed in finally, so a failed assert does
                // not leave it attached to the process-wide module.
                ModuleInfoCollection.DefaultModule.AddSupportedEvent(EventKeys.AccountSyncProgress, observe);
                try
                {
                    // 101 uploaded and the single server e-mail imported.
                    Assert.Equal(Counts(101, 0, 1, 0, 0), Done(h.SyncNow()));
                }
                finally
                {
                    ModuleInfoCollection.DefaultModule.RemoveSupportedEvent(EventKeys.AccountSyncProgress, observe);
                }

                Assert.Equal(new[] { 1, 0, 99 }, seen[100]);    // before the 100th add: 99 mails queued as .eml files
                Assert.Equal(new[] { 101, 100, 0 }, seen[101]); // the 100th add sent the zip and saved the headers
                Assert.Equal(new[] { 102, 101, 0 }, seen[102]); // the last one went before the server e-mail is imported
                // All 101 uploads plus the imported e-mail end up linked.
                Assert.Equal(102, ServerHeaders().Count(x => !string.IsNullOrEmpty(x.OutlookEntryId)));
            }
        }

        [Fact]
        public void EachUploadCarriesTheUserTheDirectionOfItsFolderAndItsOutlookIds()
        {
            using (ModuleHarness h = new ModuleHarness(email: true))
            {
                // A second Outgoing folder that is not the default shows direction comes from the
                // folder type, not from being Sent Items.
                RDOFolder outbox = RDOMailbox.AddFolder(h.Store, "Outbox");
                h.Account.EmailSyncFolders.Add(ModuleHarness.Folder(outbox, FolderType.Outgoing, false));
                RDOMail received = AddMail(h.Inbox, "Received", "<received@example.com>");
                RDOMail sent = AddMail(h.SentItems, "Sent");
                RDOMail queued = AddMail(outbox, "Queued");

                Assert.Equal(Counts(3, 0, 0, 0, 0), Done(h.SyncNow()));

                foreach (RDOMail mail in new[] { received, sent, queued })
                {
                    // Only the Inbox item is expected to be Incoming; Sent Items and the added
                    // folder are both Outgoing.
                    EmailDirection direction = mail == received ? EmailDirection.Incoming : EmailDirection.Outgoing;
                    using (EmailMsg file = ServerFile(mail))
                    {
                        Assert.Equal(ClientGlobal.LoginUserId, file.UserId);
                        Assert.Equal(direction, file.EmailDirection);
                        Assert.Equal(mail.EntryID, file.OutlookEntryId);
                        Assert.Equal(((RDOFolder)mail.Parent).EntryID, file.OutlookFolderId);
                        Assert.Equal(h.Store.EntryID, file.OutlookStoreId);
                        // A mail seeded with a Message-ID keeps it; the others get their EntryID
                        // as Message-ID.
                        Assert.Equal(mail == received ? "<received@example.com>" : mail.EntryID, file.MessageId);
                    }
                    Guid id = ServerHeaders().Single(x => x.OutlookEntryId == mail.EntryID).Id;
                    // Each upload lands in exactly one list, the one matching its direction.
                    Assert.Equal(mail == received, Listed(id, ItemDirection.Inbox));
                    Assert.Equal(mail != received, Listed(id, ItemDirection.Sent));
                }
            }
        }

        [Fact]
        public void OnAnImapStoreOnlyMailWithFlagZeroIsUploaded()
        {
            using (ModuleHarness h = new ModuleHarness(email: true))
            {
                // A second store of IMAP type, whose Inbox joins the sync set as another Incoming
                // folder.
                RDOStore imap = RDOMailbox.AddStore(ModuleHarness.Profile, rdoAccountType.atIMAP);
                RDOFolder imapInbox = RDOMailbox.AddFolder(imap, "Inbox");
                h.Account.EmailSyncFolders.Add(ModuleHarness.Folder(imapInbox, FolderType.Incoming, false));
                AddMail(imapInbox, "Imap zero");
                // The same flag value is set on an IMAP item and on an Exchange item; only the
                // IMAP one is skipped.
                AddMail(imapInbox, "Imap one", null, 1);
                AddMail(h.Inbox, "Exchange one", null, 1);

                Assert.Equal(Counts(2, 0, 0, 0, 0), Done(h.SyncNow()));

                Assert.Equal(new[] { "Exchange one", "Imap zero" }, ServerHeaders().Select(x => ServerEmail(x.Id).Subject).OrderBy(s => s));
            }
        }

        [Fact]
        public void ServerEmailsGoToTheDefaultFolderOfEachListTheyAreIn()
        {
            using (ModuleHarness h = new ModuleHarness(email: true))
            {
                AddServerEmail("Inbox only", EmailDirection.Incoming);
                AddServerEmail("Sent only", EmailDirection.Outgoing);
                Guid both = AddServerEmail("Both", EmailDirection.Incoming);
                // Adds a Sent list entry as well, so "Both" is in two lists and is expected in
                // both default folders.
                ServerProvider.Server.ItemNewDB.Insert(new ItemNew(ClientGlobal.LoginUserId, ItemType.Email, both, ItemDirection.Sent, true, false));
                // Owned by another user, so the logged-in user has no list entry for it; this is
                // the run's one failure.
                AddServerEmail("Nobody's", EmailDirection.Incoming, Guid.NewGuid());
                // Outlook already has this one (same Message-ID): it is linked, neither imported nor uploaded.
                RDOMail known = AddMail(h.Inbox, "Known", "<Known@example.com>");
                Guid knownId = AddServerEmail("Known", EmailDirection.Incoming);

                List<string> events = h.SyncNow();

                // Nothing is uploaded even though "Known" existed only in Outlook before the run;
                // the summary expects 3 added, 1 updated and 1 failed in Outlook.
                Assert.Equal(Counts(0, 0, 3, 0, 1, 1), Done(events));
                Assert.Contains("Framework.Default.EventKeys.AccountSyncException: Failed to add email to Outlook!", events);
                Assert.Equal(known.EntryID, ServerHeaders().Single(x => x.Id == knownId).OutlookEntryId);
                Assert.Equal(new[] { "Both", "Inbox only", "Known" }, Mails(h.Inbox).Select(m => m.Subject).OrderBy(s => s));
                Assert.Equal(new[] { "Both", "Sent only" }, Mails(h.SentItems).Select(m => m.Subject).OrderBy(s => s));
                Assert.All(Mails(h.Inbox).Concat(Mails(h.SentItems)), m => Assert.True(m.Sent || m == known));
                // The header of "Both" is linked to its Inbox copy, not its Sent copy.
                EmailHeaderLong tracked = ServerHeaders().Single(x => x.Id == both);
                Assert.Equal(Mails(h.Inbox).Single(m => m.Subject == "Both").EntryID, tracked.OutlookEntryId);
                Assert.Equal(h.Inbox.EntryID, tracked.OutlookFolderId);

                // The untracked Sent copy is not sent back, the link holds; only the e-mail in no list fails again.
                Assert.Equal(Counts(0, 0, 0, 0, 1), Done(h.SyncNow()));
                // Still five headers: neither the Sent copy nor "Known" was uploaded.
                Assert.Equal(5, ServerHeaders().Count);
            }
            using (ModuleHarness h = new ModuleHarness(email: true))
            {
                // Index 1 is Sent Items as the harness adds it; with no default Outgoing folder,
                // the outgoing e-mail has nowhere to go and counts as failed.
                h.Account.EmailSyncFolders[1].IsDefault = false;
                AddServerEmail("Sent only", EmailDirection.Outgoing);

                List<string> events = h.SyncNow();

                Assert.Equal(Counts(0, 0, 0, 0, 1), Done(events));
                Assert.Empty(Mails(h.SentItems));
            }
        }

        [Fact]
        public void DeletesFollowTheOtherSideAndReachTheServerOnlyFromConfiguredFolders()
        {
            using (ModuleHarness h = new ModuleHarness(email: true))
            {
                RDOMail kept = AddMail(h.Inbox, "Kept");
                RDOMail removed = AddMail(h.Inbox, "Removed");
                RDOMail unconfigured = AddMail(h.SentItems, "Unconfigured");
                Guid serverRemoved = AddServerEmail("Server removed", EmailDirection.Incoming);
                // The first pass links everything: three uploads and the server e-mail imported.
                h.SyncNow();
                Guid removedId = ServerHeaders().Single(x => x.OutlookEntryId == removed.EntryID).Id;
                Guid unconfiguredId = ServerHeaders().Single(x => x.OutlookEntryId == unconfigured.EntryID).Id;

                removed.Delete();
                unconfigured.Delete();
                // Sent Items (index 1) leaves the sync set before its deleted item is seen, so
                // that deletion must not reach the server.
                h.Account.EmailSyncFolders.RemoveAt(1);
                // Removing this e-mail on the server should delete its imported copy in Outlook.
                ServerProvider.Server.EmailDB.Delete(serverRemoved);
                List<RemoveEmailEventArgs> asked = new List<RemoveEmailEventArgs>();
                // Captures every removal the module asks the host for during the run.
                EventModuleHandler observe = (key, sender, e) => { asked.AddRange(((RemoveEmailEventArgsList)e).Items); return null; };
                ModuleInfoCollection.DefaultModule.AddSupportedEvent("Email.Action.EventKeys.RemoveEmail", observe);
                try
                {
                    // One server deletion (the removed Inbox mail) and one Outlook deletion (the
                    // copy of the server-removed e-mail).
                    Assert.Equal(Counts(0, 1, 0, 1, 0), Done(h.SyncNow()));
                }
                finally
                {
                    ModuleInfoCollection.DefaultModule.RemoveSupportedEvent("Email.Action.EventKeys.RemoveEmail", observe);
                }

                // The removal is requested once per list, Inbox then Sent, both for the same
                // e-mail.
                Assert.Equal(new[] { ItemDirection.Inbox, ItemDirection.Sent }, asked.Select(a => a.ItemDirection));
                Assert.All(asked, a => Assert.Equal(removedId, a.EmailItemId));
                Assert.Equal(new[] { "Kept" }, Mails(h.Inbox).Select(m => m.Subject));
                // The deleted e-mails and their headers are gone; the one from the unconfigured folder stays.
                List<EmailHeaderLong> headers = ServerHeaders();
                Assert.Equal(new[] { kept.EntryID, unconfigured.EntryID }.OrderBy(s => s), headers.Select(x => x.OutlookEntryId).OrderBy(s => s));
                // The header from the unconfigured folder is kept and is not marked deleted.
                Assert.False(headers.Single(x => x.Id == unconfiguredId).IsDeleted);
            }
        }
    }
}
