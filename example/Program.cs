// The start: does the client host's part for the Outlook sync module and nothing more. It seeds a
// mailbox profile and the server with one category, contact, appointment and e-mail on each side,
// starts the module as the client does, performs SyncNow once, waits for the run to end, prints
// what each side then holds and unloads the module.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Calendar.Main;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Default;
using PELDEBEX.Client.Outlook.Sync;
using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Sync;

using Library.Redemption;
using Redemption;

using HostGlobal = PELDEBEX.Client.Global.Global;

public static class Program
{
    private const string Profile = "Outlook";
    private const string Me = "me@example.com";

    public static int Main()
    {
        // The client: a logged-in, connected user with one OUTLOOK account, all four parts on.
        HostGlobal.LoginUserId = Guid.NewGuid();
        // The same address becomes the mailbox owner below and the To address of both e-mails.
        HostGlobal.LoginUserName = Me;
        // A fresh temporary folder for this run; it is deleted, with its contents, after the
        // module is disposed at the end.
        HostGlobal.TempPath = Directory.CreateTempSubdirectory("outlooksync-example").FullName;
        HostGlobal.IsFinishedLoading = true;
        HostGlobal.IsClientConnected = true;

        // The user's Outlook: one profile, one mailbox with the four folders.
        RDOStore store = RDOMailbox.AddStore(Profile, rdoAccountType.atExchange);
        RDOMailbox.SetOwnerAddress(Profile, Me);
        // The entry and store ids of these folders are what the account's folder lists point at,
        // through Folder() below.
        RDOFolder contacts = RDOMailbox.AddFolder(store, "Contacts");
        RDOFolder calendar = RDOMailbox.AddFolder(store, "Calendar");
        RDOFolder inbox = RDOMailbox.AddFolder(store, "Inbox");
        RDOFolder sent = RDOMailbox.AddFolder(store, "Sent Items");

        Account account = new Account() { Type = AccountType.OUTLOOK, Profile = Profile, Enabled = false, Interval = 60 };
        // All four parts get identical settings from Config().
        account.CategorySyncConfig = Config();
        account.ContactSyncConfig = Config();
        account.CalendarSyncConfig = Config();
        account.EmailSyncConfig = Config();
        account.ContactSyncFolders.Add(Folder(contacts, FolderType.CONTACT));
        account.CalendarSyncFolders.Add(Folder(calendar, FolderType.CALENDAR));
        // The inbox is listed as incoming mail and Sent Items as outgoing mail; both go into the
        // one e-mail folder list.
        account.EmailSyncFolders.Add(Folder(inbox, FolderType.Incoming));
        account.EmailSyncFolders.Add(Folder(sent, FolderType.Outgoing));
        // The account list holds only this one account.
        HostGlobal.UserAccount = new UserAccount() { account };

        // Outlook's side, through its own session as the user's Outlook would.
        RDOSession outlook = RedemptionLoader.new_RDOSession();
        // Logs on to the profile prepared above; the Outlook category is added through this
        // session.
        outlook.Logon(Profile, null, false, false, null, false);
        outlook.Categories.Add("Outlook category", rdoCategoryColor.olCategoryColorBlue, null);

        RDOContactItem contact = (RDOContactItem)contacts.Items.Add(rdoItemType.olContactItem);
        contact.FirstName = "Olivia";
        contact.LastName = "Outlook";
        contact.Email1Address = "olivia@example.com";
        // Each item is saved after its fields are set, before Print reads the folders.
        contact.Save();

        // Always the next Monday, 1 to 7 days ahead. On a Wednesday (3) the offset is (1 - 3 + 6)
        // % 7 + 1 = 5 days; on a Monday it is 7, never today; on a Sunday it is 1.
        DateTime monday = DateTime.Today.AddDays(((int)System.DayOfWeek.Monday - (int)DateTime.Today.DayOfWeek + 6) % 7 + 1);
        RDOAppointmentItem meeting = (RDOAppointmentItem)calendar.Items.Add(rdoItemType.olAppointmentItem);
        meeting.Subject = "Weekly Outlook meeting";
        meeting.Start = monday.AddHours(9);
        meeting.End = monday.AddHours(10);
        // The recurrence is set on the pattern before Save, so the saved meeting repeats weekly
        // for four occurrences.
        RDORecurrencePattern pattern = meeting.GetRecurrencePattern();
        pattern.RecurrenceType = rdoRecurrenceType.olRecursWeekly;
        pattern.Occurrences = 4;
        meeting.Save();

        RDOMail mail = inbox.Items.Add(rdoItemType.olMailItem);
        mail.Subject = "Mail in Outlook";
        mail.Body = "Hello from Outlook.";
        mail.SenderName = "Olivia Outlook";
        mail.SenderEmailAddress = "olivia@example.com";
        mail.To = Me;
        // Marked as sent an hour ago, so it reads as received mail.
        mail.Sent = true;
        mail.SentOn = DateTime.Now.AddHours(-1);
        mail.Save();

        // The server's side.
        Guid root = Shared.CategoryDB.GetCategoryRoot().CategoryId;
        // The category is placed directly under the root, the only level Print lists for the
        // server.
        Shared.CategoryDB.Insert(null, new CategoryLong() { Category = new Category() { ParentId = root, Name = "Server category", OwnerId = HostGlobal.LoginUserId } });
        Shared.ContactDB.Insert(null, new ContactLong() { Contact = new Contact() { FirstName = "Sam", LastName = "Server" } });
        // The Tuesday after the meeting's Monday, from 14:00 to 15:00 local time, stored in UTC.
        CommonLib.InstanceOf().InsertCalendarItem(new CalendarLong()
        {
            Calendar = new Calendar()
            {
                Subject = "Server appointment",
                StartTime = monday.AddDays(1).AddHours(14).ToUniversalTime(),
                EndTime = monday.AddDays(1).AddHours(15).ToUniversalTime(),
                OwnerId = HostGlobal.LoginUserId,
                CreatorId = HostGlobal.LoginUserId
            }
        }, null);
        UploadEmail("Mail on the server", "sam@example.com", Me);

        // The module, started as the client starts it.
        AutoResetEvent done = new AutoResetEvent(false);
        EventModuleHandler print = (key, sender, e) =>
        {
            // The argument types are not shared across events, so the text is read by reflection
            // from a property named Message.
            string message = (string)e.GetType().GetProperty("Message").GetValue(e);
            // A progress message names the step and then the whole header; the step is enough here.
            string shown = key == EventKeys.AccountSyncProgress ? message.Split(':')[0] : message.TrimEnd();
            // Prints the part of the key after its last dot; a key without a dot prints whole,
            // since LastIndexOf gives -1.
            Console.WriteLine("  [{0}] {1}", key.Substring(key.LastIndexOf('.') + 1), shown);
            // Only a done message starting with "Last Outlook Sync at" releases the wait; other
            // done messages are printed and the wait goes on.
            if (key == EventKeys.AccountSyncDone && message.StartsWith("Last Outlook Sync at"))
                done.Set();
            return null;
        };
        // One handler serves the start, progress, exception and done keys on the default module.
        foreach (string key in new[] { EventKeys.AccountSyncStart, EventKeys.AccountSyncProgress, EventKeys.AccountSyncException, EventKeys.AccountSyncDone })
            ModuleInfoCollection.DefaultModule.AddSupportedEvent(key, print);

        Console.WriteLine("Before the sync:");
        Print(outlook, contacts, calendar, inbox, sent);

        OutlookSync module = new OutlookSync();
        // Initialize runs before any action, as the host does it.
        module.Initialize();
        Console.WriteLine("SyncNow:");
        module.PerformAction(OutlookSupportedKeys.SyncNow, null, null);
        // An AutoResetEvent set before WaitOne stays signalled, so this works whether the run ends
        // inside PerformAction or later. It returns false after 120 s without the final done
        // message.
        bool finished = done.WaitOne(TimeSpan.FromSeconds(120));

        Console.WriteLine(finished ? "After the sync:" : "The sync did not finish within 120 s. Now:");
        Print(outlook, contacts, calendar, inbox, sent);

        // The module is disposed before the Outlook session logs off and the temporary folder is
        // deleted.
        module.Dispose();
        outlook.Logoff();
        Directory.Delete(HostGlobal.TempPath, true);
        // Exit code 1 means the final done message never came.
        return finished ? 0 : 1;
    }

    private static SyncConfig Config()
    {
        // Both directions are on, and adds, updates and deletes from Outlook are all on, so none
        // of the engine's six actions is filtered out.
        return new SyncConfig() { IsEnabled = true, SyncMode = SyncMode.DIRECTION_BOTH, IsSyncAddFromSrc = true, IsSyncUpdateFromSrc = true, IsSyncDeleteFromSrc = true };
    }

    private static Folder Folder(RDOFolder folder, FolderType type)
    {
        // For the inbox this gives the path \\Outlook\Inbox. Each folder is marked as the default
        // of its type.
        return new Folder() { EntryId = folder.EntryID, StoreId = folder.StoreID, Path = "\\\\" + Profile + "\\" + folder.Name, Type = type, IsDefault = true };
    }

    // A server e-mail arrives as an uploaded .eml file, the way the server takes e-mails in.
    private static void UploadEmail(string subject, string from, string to)
    {
        // A private temporary folder for the .eml file and the zip; it is deleted once the upload
        // returns.
        string dir = Directory.CreateTempSubdirectory("outlooksync-upload").FullName;
        string eml = Path.Combine(dir, Guid.NewGuid() + ".eml");
        // CRLF line endings, and a blank line between the headers and the body. The Date is
        // written in RFC 1123 form, two hours back, and the Message-ID is unique for each call.
        File.WriteAllText(eml, string.Format(
            "From: {0}\r\nTo: {1}\r\nSubject: {2}\r\nDate: {3:R}\r\nMessage-ID: <{4}@example.com>\r\n\r\nHello from the server.\r\n",
            from, to, subject, DateTime.UtcNow.AddHours(-2), Guid.NewGuid()));
        string zip = Path.Combine(dir, "upload.zip");
        // The zip holds a single entry, named like the .eml file.
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntryFromFile(eml, Path.GetFileName(eml));
        ServerProvider.Server.EmailFileTransferImpl.UploadFile(zip);
        Directory.Delete(dir, true);
    }

    private static void Print(RDOSession outlook, RDOFolder contacts, RDOFolder calendar, RDOFolder inbox, RDOFolder sent)
    {
        // Server categories are listed as the root's direct children only.
        Guid root = Shared.CategoryDB.GetCategoryRoot().CategoryId;
        Console.WriteLine("  Outlook categories:    " + Join(outlook.Categories.Cast<RDOCategory>().Select(c => c.Name)));
        Console.WriteLine("  Outlook contacts:      " + Join(contacts.Items.Cast<RDOContactItem>().Select(c => c.FirstName + " " + c.LastName)));
        Console.WriteLine("  Outlook appointments:  " + Join(calendar.Items.Cast<RDOAppointmentItem>().Select(a => a.Subject + (a.IsRecurring ? " (recurring)" : ""))));
        // Inbox items come first, then Sent Items.
        Console.WriteLine("  Outlook mail:          " + Join(inbox.Items.Cast<RDOMail>().Concat(sent.Items.Cast<RDOMail>()).Select(m => m.Subject)));
        Console.WriteLine("  Server categories:     " + Join(ServerProvider.Server.CategoryDB.CategoriesFromParentId(root).Select(c => c.Name)));
        // Deleted contact headers are left out, and the full record is read for each name.
        Console.WriteLine("  Server contacts:       " + Join(ServerProvider.Server.ContactDB.LoadAllContactHeaders().Where(h => !h.IsDeleted)
            .Select(h => Shared.ContactDB.Read(h.Id).Contact).Select(c => c.FirstName + " " + c.LastName)));
        // An appointment is marked "(recurring)" when its record carries a Recurrence.
        Console.WriteLine("  Server appointments:   " + Join(ServerProvider.Server.CalendarDB.LoadAllCalendarItemHeaders().Where(h => !h.IsDeleted)
            .Select(h => ServerProvider.Server.CalendarDB.Read(h.Id, true)).Select(c => c.Calendar.Subject + (c.Recurrence != null ? " (recurring)" : ""))));
        Console.WriteLine("  Server e-mails:        " + Join(ServerProvider.Server.EmailDB.LoadAllEmailItemHeaders().Where(h => !h.IsDeleted)
            .Select(h => ServerProvider.Server.EmailDB.Read(h.Id, false, false).Email.Subject)));
    }

    private static string Join(System.Collections.Generic.IEnumerable<string> names)
    {
        string text = string.Join(", ", names);
        // An empty list prints as "(none)".
        return text.Length == 0 ? "(none)" : text;
    }
}
