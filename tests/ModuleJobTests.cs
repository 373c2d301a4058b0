/*
 * Drives the module's scheduling (Initialize, SyncNow, the timed daemon, Cancel, disconnect and
 * Dispose) through ModuleHarness. Actions are made to land mid-run by running them from inside
 * progress events through SyncNowWhileProgress. Timed runs are observed by polling Events with
 * WaitForRun. The absence of runs is checked by sleeping in AssertNothingRuns. Contacts serve as
 * the payload whose server count shows how far a run got.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Default;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Default.Types;
using PELDEBEX.Client.Outlook.Sync;
using PELDEBEX.ServerCluster.Email.Capture;

using Redemption;

using Xunit;

namespace Tests
{
    /// <summary>
    /// The module's own jobs (start, sync now, timed sync, cancel, stop), driven the way the client
    /// drives them: Initialize, PerformAction, the events it raises and the host events it handles.
    /// </summary>
    public class ModuleJobTests
    {
        /// <summary>
        /// Expected events in the harness's "key: message" form; LastSync is only a prefix because
        /// the message ends with a time.
        /// </summary>
        private const string Start = EventKeys.AccountSyncStart + ": Starting Outlook Sync...";
        private const string Cancelled = EventKeys.AccountSyncException + ": Outlook Sync is cancelled by user.";
        private const string LastSync = EventKeys.AccountSyncDone + ": Last Outlook Sync at: ";

        /// <summary>
        /// Saves one contact per last name, so each one yields a separate server contact and
        /// progress step.
        /// </summary>
        private static void AddContacts(ModuleHarness h, params string[] lastNames)
        {
            foreach (string name in lastNames)
            {
                RDOContactItem c = (RDOContactItem)h.Contacts.Items.Add(rdoItemType.olContactItem);
                c.FirstName = "Ann";
                c.LastName = name;
                c.Save();
            }
        }

        private static int ServerContacts()
        {
            // Counts only live server contacts; deleted headers are left out.
            return ServerProvider.Server.ContactDB.LoadAllContactHeaders().Count(x => !x.IsDeleted);
        }

        private static List<string> Events(ModuleHarness h)
        {
            // Copies under the list's lock so the module thread can keep adding meanwhile.
            lock (h.Events)
                return new List<string>(h.Events);
        }

        private static void Clear(ModuleHarness h)
        {
            lock (h.Events)
                h.Events.Clear();
        }

        /// <summary>Waits a few daemon passes and asserts that no run started.</summary>
        private static void AssertNothingRuns(ModuleHarness h, string because)
        {
            Clear(h);
            // A run starting after this sleep would go unnoticed.
            Thread.Sleep(2500);
            Assert.True(Events(h).Count == 0, because + ": " + string.Join(" | ", Events(h)));
        }

        private static List<string> WaitForRun(ModuleHarness h, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms until the final done message appears; unlike
            // ModuleHarness.SyncNow, it performs nothing, so it also catches timed runs.
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                List<string> events = Events(h);
                if (events.Any(e => e.StartsWith(LastSync)))
                    return events;
                Thread.Sleep(100);
            }
            // On timeout, the failure message lists the events seen so far.
            throw new Xunit.Sdk.XunitException("no run within " + seconds + " s: " + string.Join(" | ", Events(h)));
        }

        /// <summary>
        /// Performs SyncNow while a host action or host event runs from inside each of the module's
        /// progress events; returns the run's events.
        /// </summary>
        private static List<string> SyncNowWhileProgress(ModuleHarness h, Action action)
        {
            // Runs the action once for every progress event of the run, not just the first.
            EventModuleHandler handler = (key, sender, e) => { action(); return null; };
            ModuleInfoCollection.DefaultModule.AddSupportedEvent(EventKeys.AccountSyncProgress, handler);
            try
            {
                return h.SyncNow();
            }
            finally
            {
                // Removed in finally so the handler does not outlive this run on the process-wide
                // module.
                ModuleInfoCollection.DefaultModule.RemoveSupportedEvent(EventKeys.AccountSyncProgress, handler);
            }
        }

        [Fact]
        public void InitializeReportsStartupRegistersSyncNowAndStartsTheDaemon()
        {
            // InitializingMessages keeps messages from earlier tests, so the count is compared
            // with a baseline.
            int before = ModuleInfoCollection.InitializingMessages.Count(m => m == "Outlook sync is starting...");
            using (ModuleHarness h = new ModuleHarness(categories: true))
            {
                Assert.Equal(before + 1, ModuleInfoCollection.InitializingMessages.Count(m => m == "Outlook sync is starting..."));
                Clear(h);
                // PerformAction returns EventArgs.Empty at once, and the run is then awaited
                // separately.
                Assert.Same(EventArgs.Empty, h.Module.PerformAction(OutlookSupportedKeys.SyncNow, h, null));
                List<string> events = WaitForRun(h, 10);
                // Exactly one start message per run.
                Assert.Equal(1, events.Count(e => e == Start));
                Assert.Contains(EventKeys.AccountSyncStart + ": Starting Outlook category sync...", events);
            }
        }

        [Fact]
        public void SyncNowRunsOnceSoonEvenWhenDisabledAndIsIgnoredDuringARun()
        {
            using (ModuleHarness h = new ModuleHarness(contacts: true))
            {
                // The harness leaves the account disabled, yet SyncNow still runs.
                Assert.False(h.Account.Enabled);
                AddContacts(h, "Lee");
                // Each progress event performs another SyncNow, which must be ignored while the
                // run is active.
                List<string> events = SyncNowWhileProgress(h, () => h.Module.PerformAction(OutlookSupportedKeys.SyncNow, h, null));
                Assert.Equal(Start, events.First());
                Assert.Contains(EventKeys.AccountSyncStart + ": Starting Outlook contact sync...", events);
                // Progress messages name the contact being synced.
                Assert.Contains(events, e => e.StartsWith(EventKeys.AccountSyncProgress + ": ") && e.Contains("Lee"));
                Assert.Contains(events, e => e.StartsWith(EventKeys.AccountSyncDone + ": Outlook contact sync done"));
                Assert.DoesNotContain(events, e => e.StartsWith(EventKeys.AccountSyncException));
                Assert.StartsWith(LastSync, events.Last());
                Assert.Equal(1, ServerContacts());

                // The SyncNow performed while the run was in progress does not start another one.
                AssertNothingRuns(h, "a SyncNow during a run was queued");
            }
        }

        [Fact]
        public void TimedSyncRunsOnlyWhenLoadedConnectedEnabledDueAndOnTheFirstAccount()
        {
            using (ModuleHarness h = new ModuleHarness(categories: true, start: false))
            {
                Account account = h.Account;
                account.Enabled = true;
                // Interval 0 makes the account due at once; each following step turns exactly one
                // condition back on and checks the daemon still waits.
                account.Interval = 0;
                PELDEBEX.Client.Global.Global.IsFinishedLoading = false;
                h.Module.Initialize();
                AssertNothingRuns(h, "ran before the client finished loading");

                PELDEBEX.Client.Global.Global.IsFinishedLoading = true;
                PELDEBEX.Client.Global.Global.IsClientConnected = false;
                AssertNothingRuns(h, "ran while not connected");

                PELDEBEX.Client.Global.Global.IsClientConnected = true;
                // An account list with no accounts.
                PELDEBEX.Client.Global.Global.UserAccount = new UserAccount();
                AssertNothingRuns(h, "ran without an account");

                account.Enabled = false;
                PELDEBEX.Client.Global.Global.UserAccount = new UserAccount() { account };
                AssertNothingRuns(h, "ran with the account disabled");

                account.Enabled = true;
                account.Interval = 60;
                AssertNothingRuns(h, "ran before the interval passed");

                // The first OUTLOOK or LOTUS account is used: a LOTUS account with contacts only.
                Account lotus = new Account() { Type = AccountType.LOTUS, Profile = ModuleHarness.Profile, Enabled = true, Interval = 0 };
                lotus.CategorySyncConfig = ModuleHarness.Config(false);
                lotus.ContactSyncConfig = ModuleHarness.Config(true);
                lotus.ContactSyncFolders = account.ContactSyncFolders;
                account.Interval = 0;
                PELDEBEX.Client.Global.Global.UserAccount = new UserAccount() { lotus, account };
                Clear(h);
                List<string> events = WaitForRun(h, 5);
                // Disabled right away so the daemon starts no further runs from it before dispose.
                lotus.Enabled = false;
                Assert.Equal(Start, events.First());
                Assert.Contains(EventKeys.AccountSyncStart + ": Starting Outlook contact sync...", events);
                Assert.DoesNotContain(EventKeys.AccountSyncStart + ": Starting Outlook category sync...", events);
            }
        }

        [Fact]
        public void CancelAndDisconnectStopTheRunningPartsAndTheDaemonGoesOn()
        {
            using (ModuleHarness h = new ModuleHarness(contacts: true, calendar: true))
            {
                // Four contacts give four progress events, so a mid-run cancel leaves a visible
                // shortfall.
                AddContacts(h, "A", "B", "C", "D");

                // Cancel performed from the first progress event: one contact reaches the server
                // and calendar sync never starts.
                List<string> events = SyncNowWhileProgress(h, () => h.Module.PerformAction(OutlookSupportedKeys.Cancel, h, null));
                Assert.Equal(1, ServerContacts());
                Assert.DoesNotContain(EventKeys.AccountSyncStart + ": Starting Outlook calendar sync...", events);
                // The cancel message comes second to last, just before the final done message.
                Assert.Equal(Cancelled, events[events.Count - 2]);
                Assert.StartsWith(LastSync, events.Last());

                // A disconnect raised mid-run cancels too; one more contact goes up, for 2 in all.
                events = SyncNowWhileProgress(h, () => ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(EventKeys.ConnectionStatus, h,
                    new ConnectionStatusEventArgs(ConnectionStatus.DISCONNECTED)));
                Assert.Equal(2, ServerContacts());
                Assert.DoesNotContain(EventKeys.AccountSyncStart + ": Starting Outlook calendar sync...", events);
                Assert.Contains(Cancelled, events);

                // CONNECTED does not cancel, and a Cancel made while idle is dropped by the next run.
                h.Module.PerformAction(OutlookSupportedKeys.Cancel, h, null);
                events = SyncNowWhileProgress(h, () => ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(EventKeys.ConnectionStatus, h,
                    new ConnectionStatusEventArgs(ConnectionStatus.CONNECTED)));
                // All four contacts are now on the server, and calendar sync ran.
                Assert.Equal(4, ServerContacts());
                Assert.Contains(EventKeys.AccountSyncStart + ": Starting Outlook calendar sync...", events);
                Assert.DoesNotContain(Cancelled, events);
            }
        }

        [Fact]
        public void DisposeEndsTheDaemonAndLogsOffOutlook()
        {
            using (ModuleHarness h = new ModuleHarness(categories: true))
            {
                // The run logs the shared RDO session on, which Dispose is expected to log off.
                h.SyncNow();
                RDOSession session = OutlookObj.RdoSession;
                Assert.True(session.LoggedOn);

                Stopwatch watch = Stopwatch.StartNew();
                h.Module.Dispose();
                // A daemon that does not end by itself is waited for 60 s before it is aborted.
                Assert.True(watch.Elapsed.TotalSeconds < 30, "dispose took " + watch.Elapsed);
                Assert.False(session.LoggedOn);

                // Enabled and due, so a daemon still alive would start a run within the wait.
                h.Account.Enabled = true;
                h.Account.Interval = 0;
                AssertNothingRuns(h, "the daemon still runs after dispose");
            }
        }
    }
}
