/*
 * Runs a background thread that periodically synchronizes categories, contacts, calendar and email
 * for the first Outlook or Lotus account in the user's account list, and re-raises the progress as
 * framework events. Initialize registers the sync-now, cancel and connection-status handlers, then
 * starts the daemon thread. The daemon polls about once a second and calls Sync only when the
 * client has loaded, is connected, no sync is running anywhere, and either the account interval
 * has passed or a sync-now request is pending. The handlers and the daemon run on different
 * threads and communicate only through four lock-guarded flags. Cancel and connection loss stop
 * the running child syncs but keep the thread alive; disposal also ends the thread.
 */
using System;
using System.Reflection;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Sync;

namespace PELDEBEX.Client.Outlook.Sync
{
    [Module("Outlook.Modules.OutlookSync")]
    public class OutlookSync : BaseClass
    {
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Member Variables
        /// <summary>
        /// MinValue marks "never synced". The daemon replaces it with the current time on its first
        /// eligible pass, and Sync resets it when each run ends, so the interval is measured from
        /// the end of the previous run.
        /// </summary>
        private DateTime m_lastSync = DateTime.MinValue;
        private CalendarSync m_calendarSync;

        /// <summary>
        /// Replaced on every daemon pass by LoadAccount, so a value set through LoadConfig lasts
        /// only until the next pass.
        /// </summary>
        private ServerCluster.Email.Capture.Account m_account;

        /// <summary>
        /// The three child syncers below and m_calendarSync are created lazily on their first
        /// enabled run and then reused, so their event handlers are attached only once.
        /// </summary>
        private CategorySync m_categorySync;
        private ContactSync m_contactSync;
        private EmailSync m_emailSync;

        /// <summary>
        /// Stays non-null from StartSync until StopSync(true), and StartSync uses it to refuse a
        /// second thread.
        /// </summary>
        private System.Threading.Thread m_threadSync;
        private bool m_ifStop;
        private bool m_ifSyncInProgress;
        private bool m_ifStartSync;
        private bool m_ifCancelSync;
        #endregion

        #region Member Accessors
        /// <summary>
        /// Each flag below has its own lock object because it is read by the daemon thread and
        /// written from action and event handlers on other threads.
        /// </summary>
        private bool IfStop
        {
            get
            {
                using (TimedLock.Lock(m_ifStopLock))
                {
                    return m_ifStop;
                }
            }
            set
            {
                using (TimedLock.Lock(m_ifStopLock))
                {
                    m_ifStop = value;
                }
            }
        }
        private readonly object m_ifStopLock = new object();

        private bool IfSyncInProgress
        {
            get
            {
                using (TimedLock.Lock(m_ifSyncInProgressLock))
                {
                    return m_ifSyncInProgress;
                }
            }
            set
            {
                using (TimedLock.Lock(m_ifSyncInProgressLock))
                {
                    m_ifSyncInProgress = value;
                }
            }
        }
        private readonly object m_ifSyncInProgressLock = new object();

        private bool IfStartSync
        {
            get
            {
                using (TimedLock.Lock(m_ifStartSyncLock))
                {
                    return m_ifStartSync;
                }
            }
            set
            {
                using (TimedLock.Lock(m_ifStartSyncLock))
                {
                    m_ifStartSync = value;
                }
            }
        }
        private readonly object m_ifStartSyncLock = new object();

        private bool IfCancelSync
        {
            get
            {
                using (TimedLock.Lock(m_ifCancelSyncLock))
                {
                    return m_ifCancelSync;
                }
            }
            set
            {
                using (TimedLock.Lock(m_ifCancelSyncLock))
                {
                    m_ifCancelSync = value;
                }
            }
        }
        private readonly object m_ifCancelSyncLock = new object();
        #endregion

        #region BaseClass Methods
        public override void Initialize()
        {
            // Reports startup progress before anything else, then registers handlers. The thread
            // starts last, so the handlers are in place before any sync can run.
            ModuleInfoCollection.OnModuleInitializing(this, LanguageService.GetString("Form.Main.Shell.Progress.Startup.21"));

            RegisterHandlers();

            StartSync();
        }

        /// <summary>
        /// Builds a fixed account with forward calendar sync on one folder. Contact, email and
        /// category configs are left unset.
        /// </summary>
        public ServerCluster.Email.Capture.Account TestConfig()
        {
            ServerCluster.Email.Capture.Account account = new ServerCluster.Email.Capture.Account();
            account.Enabled = true;
            // The daemon compares Interval against elapsed minutes, so 60 * 1000 is read there as
            // that many minutes.
            account.Interval = 60 * 1000;
            account.Profile = "Outlook";
            account.CalendarSyncConfig = new ServerCluster.Sync.SyncConfig();
            account.CalendarSyncConfig.SyncMode = ServerCluster.Sync.SyncMode.DIRECTION_FORWARD;
            account.CalendarSyncConfig.IsSyncAddFromSrc = true;
            account.CalendarSyncConfig.IsSyncUpdateFromSrc = true;
            account.CalendarSyncConfig.IsSyncDeleteFromSrc = true;
            account.CalendarSyncFolders = new System.Collections.Generic.List<ServerCluster.Email.Capture.Folder>()
            {
                new ServerCluster.Email.Capture.Folder()
                {
                    EntryId = "00000000608A0E82480CF9459A175E1B7A27BD77C2B30700",
                    Path = "\\\\Outlook\\Calendar\\test 101",
                    Type = ServerCluster.Email.Capture.FolderType.CALENDAR
                }
            };

            return account;
        }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();

            base.AddSupportedAction(OutlookSupportedKeys.SyncNow, new ActionModuleHandler(OnSyncNow));
            base.AddSupportedAction(OutlookSupportedKeys.Cancel, new ActionModuleHandler(OnCancel));

            ModuleInfoCollection.DefaultModule.AddSupportedEvent(Framework.Default.EventKeys.ConnectionStatus, new EventModuleHandler(OnConnectionStatus));
        }

        /// <summary>
        /// A status other than CONNECTED cancels the current run only. The daemon keeps polling and
        /// resumes when Global reports the client connected again.
        /// </summary>
        private EventArgs OnConnectionStatus(string key, object sender, EventArgs e)
        {
            Framework.Default.EventArgs.ConnectionStatusEventArgs args = (Framework.Default.EventArgs.ConnectionStatusEventArgs)e;

            if (args.Connected != Framework.Default.Types.ConnectionStatus.CONNECTED)
            {
                StopSync(false);
            }

            return null;
        }

        public void LoadConfig(ServerCluster.Email.Capture.Account account)
        {
            m_account = account;

            // Opens the session for the given profile at once. The daemon logs in again before
            // each run anyway.
            OutlookObj.LoginSession(m_account.Profile);
        }

        private void LoadAccount()
        {
            try
            {
                // Cleared first, so if no matching account is found or the enumeration throws, the
                // daemon sees null and skips the pass.
                m_account = null;

                ServerCluster.Email.Capture.UserAccount userAccount = Global.Global.UserAccount;


                foreach (ServerCluster.Email.Capture.Account account in userAccount)
                {
                    //  Available for Email, contact, calendar and category sync
                    if (account.Type == ServerCluster.Email.Capture.AccountType.OUTLOOK || account.Type == ServerCluster.Email.Capture.AccountType.LOTUS)
                    {
                        m_account = account;
                        break;
                    }
                }
            }
            catch (Exception exp)
            {
                m_logger.Error("Failed to load user sync account!", exp);
            }
        }

        protected override void DisposeModule()
        {
            ModuleInfoCollection.DefaultModule.RemoveSupportedEvent(Framework.Default.EventKeys.ConnectionStatus, new EventModuleHandler(OnConnectionStatus));

            StopSync(true);
        }
        #endregion

        #region Sync Methods
        private void StartSync()
        {
            // Repeated calls are no-ops while a thread exists. After StopSync(true) nulls the
            // field, a new thread can be started.
            if (m_threadSync != null)
            {
                return;
            }

            // Reset before the thread starts, so a thread created after an earlier exit does not
            // leave its loop immediately.
            IfStop = false;
            // A background thread, so it does not keep the process alive if disposal never joins
            // it.
            m_threadSync = new System.Threading.Thread(new System.Threading.ThreadStart(this.SyncDaemon)) { Name = "Outlook Sync", IsBackground = true };
            m_threadSync.Start();
        }

        private void StopSync(bool ifExit)
        {
            if (m_threadSync == null)
            {
                // Nothing can be running without the thread, so there is nothing to cancel.
                return;
            }

            // Set before the child syncers are told to stop, so Sync sees the cancel at its next
            // check between stages and reports it in its finally block.
            IfCancelSync = true;

            try
            {
                if (m_categorySync != null)
                {
                    m_categorySync.StopSync();
                }
                if (m_contactSync != null)
                {
                    m_contactSync.StopSync();
                }
                if (m_calendarSync != null)
                {
                    m_calendarSync.StopSync();
                }
                if (m_emailSync != null)
                {
                    m_emailSync.StopSync();
                }
            }
            catch (Exception exp)
            {
                m_logger.Error("Failed to stop existing sync!", exp);
            }

            // With ifExit false, only the current run is cancelled; the daemon keeps looping and
            // may start again later.
            if (ifExit)
            {
                IfStop = true;
                try
                {
                    // Waits up to 60 seconds for the loop to see IfStop and log out, and aborts
                    // the thread only if it has not ended by then.
                    if (!m_threadSync.Join(60 * 1000))
                    {
                        m_threadSync.Abort();
                    }
                }
                catch (Exception exp)
                {
                    m_logger.Error("Error on abort sync thread.", exp);
                }
                finally
                {
                    // Cleared even when Join or Abort throws, so StartSync can create a new
                    // thread.
                    m_threadSync = null;
                }
            }
        }


        public EventArgs OnSyncNow(string key, object sender, EventArgs e)
        {
            // A request that arrives during a run is dropped rather than queued, because Sync
            // clears IfStartSync in its finally block.
            if (!IfSyncInProgress)
            {
                IfStartSync = true;
            }
            return System.EventArgs.Empty;
        }

        public EventArgs OnCancel(string key, object sender, EventArgs e)
        {
            StopSync(false);
            return null;
        }


        /// <summary>
        /// Every continue inside the try still passes through finally, so each skipped pass also
        /// sleeps one second instead of spinning.
        /// </summary>
        void SyncDaemon()
        {
            while (!IfStop)
            {
                try
                {
                    // Sync runs on this same thread, so this check mainly matters if the flag is
                    // left set from elsewhere.
                    if (IfSyncInProgress)
                    {
                        continue;
                    }
                    // Global.IsSyncing is shared with other sync modules, so this module waits
                    // while any of them is running.
                    if (!Global.Global.IsFinishedLoading || !Global.Global.IsClientConnected || Global.Global.IsSyncing)
                    {
                        continue;
                    }

                    // On the first eligible pass the timer starts now. A scheduled run therefore
                    // waits a full interval after startup; only an explicit sync-now request runs
                    // sooner.
                    if (m_lastSync == DateTime.MinValue)
                    {
                        m_lastSync = DateTime.UtcNow;
                    }

                    LoadAccount();
                    if (m_account == null)
                    {
                        continue;
                    }

                    // A pending sync-now request bypasses both the Enabled check and the interval
                    // check.
                    if (!IfStartSync && !m_account.Enabled)
                    {
                        continue;
                    }
                    // Example: with Interval 30 and the last run ending 10 minutes ago, 10 < 30,
                    // so the pass is skipped. At 30 minutes or more, the sync proceeds.
                    if (!IfStartSync && DateTime.UtcNow.Subtract(m_lastSync).TotalMinutes < m_account.Interval)
                    {
                        continue;
                    }

                    ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(Framework.Default.EventKeys.AccountSyncStart, this,
                        new Framework.Default.EventArgs.AccountSyncStartArgs() { Message = "Starting Outlook Sync..." });

                    OutlookObj.LoginSession(m_account.Profile);
                    this.Sync();
                }
                catch (Exception exp)
                {
                    m_logger.Error("Exception in SyncDaemon loop!", exp);
                    ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(Framework.Default.EventKeys.AccountSyncDone, this,
                        new Framework.Default.EventArgs.AccountSyncDoneArgs() { Message = exp.Message});
                }
                finally
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }

            // Reached only after IfStop is set, so the session closes once, when the thread ends.
            OutlookObj.LogoutSession();
        }
        #endregion

        private void Sync()
        {
            // Checks both the module flag and the global flag, so a second caller cannot overlap
            // this run or another module's sync.
            if(IfSyncInProgress)
            {
                return;
            }
            if (Global.Global.IsSyncing)
            {
                return;
            }

            // Clears any cancel left from before, so only a cancel issued during this run stops
            // it.
            IfCancelSync = false;
            IfSyncInProgress = true;
            Global.Global.IsSyncing = true;
            try
            {
                #region Category Sync
                // Category sync needs no folder list. The other stages also require at least one
                // configured folder.
                if (m_account.CategorySyncConfig.IsEnabled)
                {
                    if (m_categorySync == null)
                    {
                        m_categorySync = new CategorySync();
                        m_categorySync.SyncStart += new SyncStartEventHandler(OnSyncStart);
                        m_categorySync.SyncProgress += new SyncProgressEventHandler(OnSyncProgress);
                        m_categorySync.SyncException += new SyncExceptionEventHandler(OnSyncException);
                        m_categorySync.SyncDone += new SyncDoneEventHandler(OnSyncDone);
                    }

                    m_categorySync.LoadConfig(m_account.CategorySyncConfig, m_account.CategoryColor);
                    m_categorySync.Sync();
                }
                #endregion

                #region Contact Sync
                if (m_account.ContactSyncConfig.IsEnabled && 0 < m_account.ContactSyncFolders.Count)
                {
                    if (m_contactSync == null)
                    {
                        m_contactSync = new ContactSync();
                        m_contactSync.SyncStart += new SyncStartEventHandler(OnSyncStart);
                        m_contactSync.SyncProgress += new SyncProgressEventHandler(OnSyncProgress);
                        m_contactSync.SyncException += new SyncExceptionEventHandler(OnSyncException);
                        m_contactSync.SyncDone += new SyncDoneEventHandler(OnSyncDone);
                    }

                    m_contactSync.LoadConfig(m_account.ContactSyncConfig, m_account.ContactSyncFolders);
                    m_contactSync.Sync();
                }
                #endregion

                // Cancellation is checked only between stages. Category and contact sync run back
                // to back, and a stage already started is ended only through its own StopSync.
                if(IfCancelSync)
                {
                    // Returning here still runs the finally block below, which clears the flags
                    // and reports the cancel.
                    return;
                }

                #region Calendar Sync
                if (m_account.CalendarSyncConfig.IsEnabled && 0 < m_account.CalendarSyncFolders.Count)
                {
                    if (m_calendarSync == null)
                    {
                        m_calendarSync = new CalendarSync();
                        m_calendarSync.SyncStart += new SyncStartEventHandler(OnSyncStart);
                        m_calendarSync.SyncProgress += new SyncProgressEventHandler(OnSyncProgress);
                        m_calendarSync.SyncException += new SyncExceptionEventHandler(OnSyncException);
                        m_calendarSync.SyncDone += new SyncDoneEventHandler(OnSyncDone);
                    }

                    m_calendarSync.LoadConfig(m_account.CalendarSyncConfig, m_account.CalendarSyncFolders);
                    m_calendarSync.Sync();
                }
                #endregion

                if(IfCancelSync)
                {
                    return;
                }

                #region Email Sync
                if(m_account.EmailSyncConfig.IsEnabled && 0 < m_account.EmailSyncFolders.Count)
                {
                    if (m_emailSync == null)
                    {
                        m_emailSync = new EmailSync();
                        m_emailSync.SyncStart += new SyncStartEventHandler(OnSyncStart);
                        m_emailSync.SyncProgress += new SyncProgressEventHandler(OnSyncProgress);
                        m_emailSync.SyncException += new SyncExceptionEventHandler(OnSyncException);
                        m_emailSync.SyncDone += new SyncDoneEventHandler(OnSyncDone);
                    }

                    m_emailSync.LoadConfig(m_account.EmailSyncConfig, m_account.EmailSyncFolders);
                    m_emailSync.Sync();
                }
                #endregion

            }
            finally
            {
                // Runs on every exit, including the early returns and exceptions, so the flags are
                // always cleared and m_lastSync moves to the end of this run.
                Global.Global.IsSyncing = false;
                IfSyncInProgress = false;
                IfStartSync = false;
                m_lastSync = DateTime.UtcNow;
                // On cancel, AccountSyncException is raised first, then the usual AccountSyncDone
                // with the local time of completion.
                if (IfCancelSync)
                    ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(Framework.Default.EventKeys.AccountSyncException, this,
                        new Framework.Default.EventArgs.AccountSyncExceptionArgs() { Message = "Outlook Sync is cancelled by user." });
                ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(Framework.Default.EventKeys.AccountSyncDone, this,
                    new Framework.Default.EventArgs.AccountSyncDoneArgs() { Message = string.Format("Last Outlook Sync at: {0}\r\n", DateTime.Now.ToShortTimeString()) });
            }
        }

        #region Event Handler
        /// <summary>
        /// These four handlers forward child-syncer events as module events. This module is passed
        /// as the sender, so listeners cannot tell which child syncer raised the event.
        /// </summary>
        private void OnSyncStart(object sender, string message)
        {
            Framework.ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(Framework.Default.EventKeys.AccountSyncStart, this,
                new Framework.Default.EventArgs.AccountSyncStartArgs() { Message = message });
        }

        /// <summary>
        /// Total and current are passed through unchanged. Each child syncer reports its own
        /// counts, so progress restarts with every stage.
        /// </summary>
        private void OnSyncProgress(object sender, int total, int current, string message)
        {
            Framework.ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(Framework.Default.EventKeys.AccountSyncProgress, this,
                new Framework.Default.EventArgs.AccountSyncProgressArgs() { Total = total, Current = current, Message = message });
        }

        private void OnSyncException(object sender, Exception ex)
        {
            Framework.ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(Framework.Default.EventKeys.AccountSyncException, this,
                new Framework.Default.EventArgs.AccountSyncExceptionArgs() { Message = ex.Message });
        }

        private void OnSyncDone(object sender, string message)
        {
            Framework.ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(Framework.Default.EventKeys.AccountSyncDone, this,
                new Framework.Default.EventArgs.AccountSyncDoneArgs() { Message = message });
        }
        #endregion
    }
}
