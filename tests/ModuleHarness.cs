/*
 * Provides the shared test host and a TZ override. ModuleHarness rebuilds the process-wide
 * mailbox, server and Global state, registers one handler for the four account sync events, and
 * creates the module. Messages gathered by that handler feed both the tests' assertions and
 * SyncNow's wait. Dispose must run before the next harness is built, since handlers, the session
 * and the temp folder are all process-wide. TimeZoneScope sets the TZ variable and restores the
 * earlier value on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Default;
using PELDEBEX.Client.Outlook.Sync;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Sync;

using Redemption;

using Xunit;

// The module, the mailbox, the server and Global are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Does the host's part for a test: a fresh mailbox profile and server, Global set for a
    /// logged-in, connected client, one OUTLOOK account, and the module started as the client
    /// starts it. SyncNow performs the action and waits for the run's AccountSyncDone.
    /// </summary>
    public sealed class ModuleHarness : IDisposable
    {
        public const string Profile = "Outlook";
        public const string UserAddress = "me@example.com";

        /// <summary>
        /// Kept in a field so the same delegate given to AddSupportedEvent can be passed to
        /// RemoveSupportedEvent in Dispose.
        /// </summary>
        private readonly EventModuleHandler m_handler;
        /// <summary>
        /// Signalled by OnEvent on the run's final message; auto-reset, so each wait consumes one
        /// signal.
        /// </summary>
        private readonly AutoResetEvent m_done = new AutoResetEvent(false);

        public RDOStore Store;
        public RDOFolder Contacts, Calendar, Inbox, SentItems;
        public Account Account;
        public OutlookSync Module;
        /// <summary>
        /// Written from the module's thread inside OnEvent and read by tests, so every access locks
        /// the list itself.
        /// </summary>
        public List<string> Events = new List<string>();

        public ModuleHarness(bool categories = false, bool contacts = false, bool calendar = false, bool email = false, bool start = true)
        {
            // Starts from an empty mailbox and server and no cached session, so nothing from an
            // earlier harness leaks in.
            RDOMailbox.Reset();
            ServerProvider.Reset();
            OutlookObj.RdoSession = null;

            PELDEBEX.Client.Global.Global.LoginUserId = Guid.NewGuid();
            PELDEBEX.Client.Global.Global.LoginUserName = UserAddress;
            // A new temp directory per harness, deleted in Dispose; the e-mail tests count the
            // files in it.
            PELDEBEX.Client.Global.Global.TempPath = Directory.CreateTempSubdirectory("outlooksync").FullName;
            PELDEBEX.Client.Global.Global.IsFinishedLoading = true;
            PELDEBEX.Client.Global.Global.IsClientConnected = true;
            PELDEBEX.Client.Global.Global.IsSyncing = false;

            Store = RDOMailbox.AddStore(Profile, rdoAccountType.atExchange);
            RDOMailbox.SetOwnerAddress(Profile, UserAddress);
            Contacts = RDOMailbox.AddFolder(Store, "Contacts");
            Calendar = RDOMailbox.AddFolder(Store, "Calendar");
            Inbox = RDOMailbox.AddFolder(Store, "Inbox");
            SentItems = RDOMailbox.AddFolder(Store, "Sent Items");

            // Disabled, so the timed sync stays idle and runs start only through SyncNow unless a
            // test enables the account.
            Account = new Account() { Type = AccountType.OUTLOOK, Profile = Profile, Enabled = false, Interval = 60 };
            Account.CategorySyncConfig = Config(categories);
            Account.ContactSyncConfig = Config(contacts);
            Account.CalendarSyncConfig = Config(calendar);
            Account.EmailSyncConfig = Config(email);
            Account.ContactSyncFolders.Add(Folder(Contacts, FolderType.CONTACT, true));
            Account.CalendarSyncFolders.Add(Folder(Calendar, FolderType.CALENDAR, true));
            // Order matters: EmailSyncFolders index 0 is Inbox and index 1 is Sent Items, and
            // tests index into it.
            Account.EmailSyncFolders.Add(Folder(Inbox, FolderType.Incoming, true));
            Account.EmailSyncFolders.Add(Folder(SentItems, FolderType.Outgoing, true));
            PELDEBEX.Client.Global.Global.UserAccount = new UserAccount() { Account };

            m_handler = OnEvent;
            foreach (string key in new[] { EventKeys.AccountSyncStart, EventKeys.AccountSyncProgress, EventKeys.AccountSyncException, EventKeys.AccountSyncDone })
                ModuleInfoCollection.DefaultModule.AddSupportedEvent(key, m_handler);

            Module = new OutlookSync();
            // With start false, a test can change Global before Initialize starts the daemon.
            if (start)
                Module.Initialize();
        }

        public static SyncConfig Config(bool enabled)
        {
            // Two-way sync taking adds, updates and deletes from the source; only IsEnabled
            // varies.
            return new SyncConfig() { IsEnabled = enabled, SyncMode = SyncMode.DIRECTION_BOTH, IsSyncAddFromSrc = true, IsSyncUpdateFromSrc = true, IsSyncDeleteFromSrc = true };
        }

        public static Folder Folder(RDOFolder folder, FolderType type, bool isDefault)
        {
            return new Folder() { EntryId = folder.EntryID, StoreId = folder.StoreID, Path = "\\\\Outlook\\" + folder.Name, Type = type, IsDefault = isDefault };
        }

        private System.EventArgs OnEvent(string key, object sender, System.EventArgs e)
        {
            // Reads Message by reflection because the events carry args of different types; an
            // args type without that property would throw here.
            string message = (string)e.GetType().GetProperty("Message").GetValue(e);
            lock (Events)
                Events.Add(key + ": " + message);
            // Only the done event starting "Last Outlook Sync at" ends the wait; per-part done
            // events, such as the e-mail summary, do not.
            if (key == EventKeys.AccountSyncDone && message.StartsWith("Last Outlook Sync at"))
                m_done.Set();
            return null;
        }

        /// <summary>
        /// Performs SyncNow as the host does and waits for the run to end; returns the events the
        /// run raised.
        /// </summary>
        public List<string> SyncNow()
        {
            // Events and the signal are cleared before the action, so a signal left from an
            // earlier run cannot end this wait early.
            lock (Events)
                Events.Clear();
            m_done.Reset();
            Module.PerformAction(OutlookSupportedKeys.SyncNow, this, null);
            // Fails after 60 s without the final event instead of hanging the test run.
            Assert.True(m_done.WaitOne(TimeSpan.FromSeconds(60)), "no AccountSyncDone within 60 s");
            lock (Events)
                return new List<string>(Events);
        }

        public void Dispose()
        {
            // The module is disposed before the handlers are removed.
            Module.Dispose();
            foreach (string key in new[] { EventKeys.AccountSyncStart, EventKeys.AccountSyncProgress, EventKeys.AccountSyncException, EventKeys.AccountSyncDone })
                ModuleInfoCollection.DefaultModule.RemoveSupportedEvent(key, m_handler);
            OutlookObj.RdoSession = null;
            // A temp folder still in use is left behind rather than failing the test.
            try
            {
                Directory.Delete(PELDEBEX.Client.Global.Global.TempPath, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Sets the machine's zone (TZ) for a test and puts the one before back on dispose.
    /// </summary>
    public sealed class TimeZoneScope : IDisposable
    {
        /// <summary>
        /// Captured at construction, null if TZ was unset; restoring null removes the variable
        /// again.
        /// </summary>
        private readonly string m_zone = Environment.GetEnvironmentVariable("TZ");

        public TimeZoneScope(string zone)
        {
            Set(zone);
        }

        public void Dispose()
        {
            Set(m_zone);
        }

        private static void Set(string zone)
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            // Clears cached zone data so TimeZoneInfo.Local is read again under the new TZ.
            TimeZoneInfo.ClearCachedData();
        }
    }
}
