/*
 * Runs one two-way sync pass for one kind of item between Outlook headers and server headers.
 * Subclasses load the headers, move single items and optionally keep header bookkeeping, while
 * this code decides what to do and in what order. Sync loads both header lists, and Plan pairs
 * them, first by Outlook entry id and then by shared keys with server headers that have no entry
 * id. Plan turns each pair or lone header into one of six actions, drops those the SyncConfig
 * forbids and sorts the rest by kind. The server-side steps are committed first, then
 * OnCommitDestListsCompleted runs, then the Outlook-side steps, with progress, failures and final
 * counts reported through four events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using PELDEBEX.ServerCluster.Common;

using log4net;

namespace PELDEBEX.ServerCluster.Sync.Outlook
{
    /// <summary>
    /// Two-way sync between Outlook (the source) and the server (the destination). Subclasses load
    /// the headers of both sides and move single items; this class pairs the headers, plans what
    /// changes on which side and commits the plan, server side first.
    /// </summary>
    public abstract class OutlookSync<THeaderSrc, THeaderDest, TEntitySrc, TEntityDest>
        where THeaderSrc : OutlookSyncHeader
        where THeaderDest : SyncHeaderLong
        where TEntitySrc : class, IOutlookSyncEntity
        where TEntityDest : OutlookSyncEntity
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The order of these members matters: the first three change the server and the last three
        /// change Outlook. Sync and IsAllowed split on DeleteFromDest, Plan sorts by this order,
        /// and each value indexes the counts array reported in the done message.
        /// </summary>
        private enum SyncAction
        {
            AddToDest,
            UpdateDest,
            DeleteFromDest,
            AddToSrc,
            UpdateSrc,
            DeleteFromSrc
        }

        /// <summary>
        /// One planned change. HeaderSrc is null for AddToSrc and DeleteFromDest, and HeaderDest is
        /// null for AddToDest.
        /// </summary>
        private class SyncStep
        {
            public SyncAction Action;
            public THeaderSrc HeaderSrc;
            public THeaderDest HeaderDest;
        }

        /// <summary>
        /// Volatile because StopSync may set it from another thread while Sync loops; Sync clears
        /// it on entry.
        /// </summary>
        private volatile bool m_stop;
        // The server headers that this run's AddToDest steps linked (by id): not added to Outlook again.
        private readonly HashSet<Guid> m_linkedDest = new HashSet<Guid>();

        protected OutlookSync()
        {
        }

        /// <summary>
        /// IsAllowed reads this for every planned step, so it must be set before Sync runs.
        /// </summary>
        protected SyncConfig SyncConfig { get; set; }

        public event SyncStartEventHandler SyncStart;
        public event SyncProgressEventHandler SyncProgress;
        public event SyncExceptionEventHandler SyncException;
        public event SyncDoneEventHandler SyncDone;

        #region Members of the parts

        protected abstract string GetSrcName();
        protected abstract string GetDestName();
        protected abstract string GetEntityName();
        protected abstract string GetEntityNamePlural();
        /// <summary>
        /// Called once per Sync. A null list that comes out is treated as empty, and an exception
        /// ends the pass with one failure before any change is made.
        /// </summary>
        protected abstract void GetOutlookAndInfoFloHeaders(out IList<THeaderSrc> headerSrcList, out IList<THeaderDest> headerDestList);
        protected abstract TEntitySrc LoadEntityFromOutlook(THeaderSrc headerSrc);
        protected abstract TEntityDest LoadEntityFromInfoFlo(THeaderDest headerDest);
        protected abstract TEntitySrc AddInfoFloEntityToOutlook(TEntityDest entityDest);
        protected abstract TEntityDest AddOutlookEntityToInfoFlo(TEntitySrc entitySrc);
        protected abstract void DeleteEntityFromOutlook(THeaderSrc headerSrc, THeaderDest headerDest);
        protected abstract void DeleteEntityFromInfoFlo(THeaderDest headerDest, THeaderSrc headerSrc);

        /// <summary>
        /// Returns the server's new time for the item; the default keeps the header's time.
        /// </summary>
        protected virtual DateTime UpdateOutlookEntityToInfoFlo(TEntitySrc entitySrc, THeaderDest headerDest)
        {
            return headerDest.LastModified;
        }

        /// <summary>
        /// Returns Outlook's new time for the item; the default keeps the header's time.
        /// </summary>
        protected virtual DateTime UpdateInfoFloEntityToOutlook(TEntityDest entityDest, THeaderSrc headerSrc)
        {
            return headerSrc.LastModified;
        }

        // The header methods do nothing by default: parts that skip them write their headers
        // themselves or never update.
        protected virtual THeaderSrc AddOutlookHeader(TEntitySrc entitySrc, THeaderDest headerDest)
        {
            return null;
        }

        protected virtual THeaderDest AddInfoFloHeader(TEntityDest entityDest, THeaderSrc headerSrc)
        {
            // When the result is not null, its id lets a later AddToSrc step for the same server
            // header in this run be skipped.
            return null;
        }

        protected virtual void UpdateOutlookHeader(THeaderSrc headerSrc, THeaderDest headerDest, DateTime lastModified)
        {
        }

        protected virtual void UpdateInfoFloHeader(THeaderDest headerDest, THeaderSrc headerSrc, DateTime lastModified)
        {
        }

        protected virtual void DeleteOutlookHeader(THeaderSrc headerSrc)
        {
        }

        protected virtual void DeleteInfoFloHeader(THeaderDest headerDest)
        {
        }

        /// <summary>
        /// Plan asks this before it plans a DeleteFromDest for a linked server header; returning
        /// false keeps the server item.
        /// </summary>
        protected virtual bool AllowDeleteDest(THeaderDest headerDest)
        {
            return true;
        }

        protected virtual int GetAverageHeaderKeys()
        {
            // Only sizes the dictionary of unlinked server keys in Plan.
            return 1;
        }

        protected virtual void OnCommitDestListsCompleted()
        {
        }

        protected virtual string GetHeaderSrcLog(THeaderSrc header)
        {
            if (header == null) return "";
            return String.Format("Id={0}, Folder={1}, Store={2}, LastModified={3:yyyyMMdd-HH:mm:ss}, LastSync={4:yyyyMMdd-HH:mm:ss}, IsDeleted={5}",
                GetIdLog(header.Id), GetIdLog(header.OutlookFolderId), GetIdLog(header.OutlookStoreId), header.LastModified, header.LastSync, header.IsDeleted);
        }

        protected string GetHeaderDestLog(THeaderDest header)
        {
            if (header == null) return "";
            return String.Format("Id={0}, EntryId={1}, LastModified={2:yyyyMMdd-HH:mm:ss}, LastSync={3:yyyyMMdd-HH:mm:ss}, IsDeleted={4}",
                GetIdLog(header.Id), GetIdLog(header.OutlookEntryId), header.LastModified, header.LastSync, header.IsDeleted);
        }

        /// <summary>
        /// Long Outlook ids are shortened to their first and last eight characters.
        /// </summary>
        protected static string GetIdLog(string id)
        {
            if (id == null) return "<null>";
            // A 40-character id prints as its first 8 characters, three dots and its last 8
            // characters, 19 in all; ids of 20 characters or fewer are shown whole.
            return id.Length > 20 ? id.Substring(0, 8) + "..." + id.Substring(id.Length - 8) : id;
        }

        protected static string GetIdLog(Guid id)
        {
            return id.ToString();
        }

        #endregion

        /// <summary>
        /// Makes a running Sync() stop before its next item; the server-side commit is still closed
        /// with OnCommitDestListsCompleted.
        /// </summary>
        public void StopSync()
        {
            m_stop = true;
        }

        public void Sync()
        {
            // Both are reset, so a Sync that follows a stopped or earlier run starts fresh.
            m_stop = false;
            m_linkedDest.Clear();
            // One counter per SyncAction, indexed by its value.
            int[] counts = new int[6];
            int failed = 0;
            RaiseSyncStart(String.Format("Starting {0} {1} sync...", GetSrcName(), GetEntityName()));
            try
            {
                IList<THeaderSrc> headerSrcList;
                IList<THeaderDest> headerDestList;
                try
                {
                    GetOutlookAndInfoFloHeaders(out headerSrcList, out headerDestList);
                }
                catch (Exception ex)
                {
                    // A load failure ends the run before any change; the finally block still
                    // reports done, with one failure.
                    m_logger.Error(String.Format("Failed to load the {0} headers!", GetEntityName()), ex);
                    failed++;
                    RaiseSyncException(ex);
                    return;
                }

                List<SyncStep> steps = Plan(headerSrcList ?? new List<THeaderSrc>(), headerDestList ?? new List<THeaderDest>());
                // Relies on the enum order: the values up to DeleteFromDest change the server.
                List<SyncStep> destSteps = steps.FindAll(s => s.Action <= SyncAction.DeleteFromDest);
                List<SyncStep> srcSteps = steps.FindAll(s => s.Action > SyncAction.DeleteFromDest);
                // One running number across both halves, measured against the total of all planned
                // steps. A full run counts from 1 to total; a stopped run ends short of it.
                int current = 0;
                foreach (SyncStep step in destSteps)
                {
                    // Checked before each step, so a stop lets the step in progress finish.
                    if (m_stop) break;
                    Count(Commit(step, steps.Count, ++current), step, counts, ref failed);
                }
                // Called even when the server half was stopped, and always before any Outlook-side
                // change.
                OnCommitDestListsCompleted();
                foreach (SyncStep step in srcSteps)
                {
                    if (m_stop) break;
                    Count(Commit(step, steps.Count, ++current), step, counts, ref failed);
                }
            }
            finally
            {
                // Runs on every exit path, including a header load failure and a stop, which adds
                // "(stopped)". The first three counts are server changes and the last three are
                // Outlook changes.
                RaiseSyncDone(String.Format("{0} {1} sync done{2}: {3} added, {4} updated, {5} deleted in {6}; {7} added, {8} updated, {9} deleted in {10}; {11} failed.",
                    GetSrcName(), GetEntityName(), m_stop ? " (stopped)" : "", counts[0], counts[1], counts[2], GetDestName(),
                    counts[3], counts[4], counts[5], GetSrcName(), failed));
            }
        }

        /// <summary>
        /// Pairs the headers (by entry id, then by key with never-linked server headers) and lists
        /// what each pair or single header needs.
        /// </summary>
        private List<SyncStep> Plan(IList<THeaderSrc> headerSrcList, IList<THeaderDest> headerDestList)
        {
            // Server headers already linked to an Outlook item, by entry id. When several share an
            // id, only the first is kept; the others stay unpaired and fall to the DeleteFromDest
            // branch below.
            Dictionary<string, THeaderDest> linkedDest = new Dictionary<string, THeaderDest>();
            // Keys of live server headers that have no entry id, each key mapped to the first
            // header that has it. The capacity is at least 1 even for an empty list.
            Dictionary<string, THeaderDest> unlinkedDestKeys = new Dictionary<string, THeaderDest>(
                Math.Max(1, headerDestList.Count * GetAverageHeaderKeys()));
            foreach (THeaderDest headerDest in headerDestList)
            {
                if (!String.IsNullOrEmpty(headerDest.OutlookEntryId))
                {
                    if (!linkedDest.ContainsKey(headerDest.OutlookEntryId))
                        linkedDest.Add(headerDest.OutlookEntryId, headerDest);
                }
                else if (!headerDest.IsDeleted && headerDest.Keys != null)
                {
                    foreach (string key in headerDest.Keys)
                    {
                        if (!String.IsNullOrEmpty(key) && !unlinkedDestKeys.ContainsKey(key))
                            unlinkedDestKeys.Add(key, headerDest);
                    }
                }
            }

            // Pair by entry id first.
            Dictionary<THeaderDest, THeaderSrc> pairs = new Dictionary<THeaderDest, THeaderSrc>();
            // Headers paired by key in this run. They count as changed on both sides, so the newer
            // side wins below.
            HashSet<THeaderDest> bothChanged = new HashSet<THeaderDest>();
            // Keys of every Outlook item already paired or planned for adding, used to spot
            // further copies of the same item.
            HashSet<string> srcKeys = new HashSet<string>();
            List<THeaderSrc> unpaired = new List<THeaderSrc>();
            foreach (THeaderSrc headerSrc in headerSrcList)
            {
                THeaderDest headerDest;
                // A second Outlook header whose id matches an already paired server header goes to
                // the key pass instead.
                if (headerSrc.Id != null && linkedDest.TryGetValue(headerSrc.Id, out headerDest) && !pairs.ContainsKey(headerDest))
                {
                    pairs.Add(headerDest, headerSrc);
                    srcKeys.UnionWith(headerSrc.GetKeys());
                }
                else
                {
                    unpaired.Add(headerSrc);
                }
            }

            // Then by key, with a server header that was never linked; a second copy of a paired
            // or added Outlook item is skipped.
            List<SyncStep> steps = new List<SyncStep>();
            foreach (THeaderSrc headerSrc in unpaired)
            {
                IList<string> keys = headerSrc.GetKeys();
                THeaderDest match = null;
                // The first of the Outlook item's keys found among the unlinked server keys
                // decides the match.
                foreach (string key in keys)
                {
                    if (unlinkedDestKeys.TryGetValue(key, out match))
                        break;
                }
                if (match != null)
                {
                    // All keys of the matched header leave the map, so no later Outlook item can
                    // claim the same header.
                    foreach (string key in match.Keys)
                        unlinkedDestKeys.Remove(key);
                    // The link is written onto the header object here, which the server-header
                    // loop below then finds in pairs.
                    match.OutlookEntryId = headerSrc.Id;
                    match.OutlookStoreId = headerSrc.OutlookStoreId;
                    match.OutlookFolderId = headerSrc.OutlookFolderId;
                    pairs.Add(match, headerSrc);
                    bothChanged.Add(match);
                }
                else if (srcKeys.Overlaps(keys))
                {
                    m_logger.DebugFormat("Skipped a second copy of the same {0}: {1}", GetEntityName(), GetHeaderSrcLog(headerSrc));
                    continue;
                }
                else
                {
                    // No server counterpart at all: the Outlook item is new and is added to the
                    // server.
                    steps.Add(new SyncStep() { Action = SyncAction.AddToDest, HeaderSrc = headerSrc });
                }
                // Only matched and newly added items get here; a skipped copy has already left
                // through continue.
                srcKeys.UnionWith(keys);
            }

            foreach (THeaderDest headerDest in headerDestList)
            {
                THeaderSrc headerSrc;
                if (pairs.TryGetValue(headerDest, out headerSrc))
                {
                    // A server-side delete wins over any Outlook change to the same pair.
                    if (headerDest.IsDeleted)
                    {
                        steps.Add(new SyncStep() { Action = SyncAction.DeleteFromSrc, HeaderSrc = headerSrc, HeaderDest = headerDest });
                        continue;
                    }
                    // Example: Outlook LastModified 10:05 with LastSync 10:00, and a server header
                    // whose LastModified equals its LastSync, gives UpdateDest. If both sides
                    // changed, with Outlook at 10:05 and the server at 10:07, the later server
                    // time gives UpdateSrc.
                    bool srcChanged = bothChanged.Contains(headerDest) || headerSrc.LastModified > headerSrc.LastSync;
                    bool destChanged = bothChanged.Contains(headerDest) || headerDest.LastModified > headerDest.LastSync;
                    if (srcChanged && destChanged)
                    {
                        // Equal times go to Outlook's side.
                        srcChanged = headerSrc.LastModified >= headerDest.LastModified;
                        destChanged = !srcChanged;
                    }
                    if (srcChanged)
                        steps.Add(new SyncStep() { Action = SyncAction.UpdateDest, HeaderSrc = headerSrc, HeaderDest = headerDest });
                    else if (destChanged)
                        steps.Add(new SyncStep() { Action = SyncAction.UpdateSrc, HeaderSrc = headerSrc, HeaderDest = headerDest });
                }
                else if (String.IsNullOrEmpty(headerDest.OutlookEntryId))
                {
                    // Never linked and not deleted: a server item to add to Outlook. A deleted one
                    // is dropped.
                    if (!headerDest.IsDeleted)
                        steps.Add(new SyncStep() { Action = SyncAction.AddToSrc, HeaderDest = headerDest });
                }
                else if (AllowDeleteDest(headerDest))
                {
                    // Linked, but no Outlook header with its entry id was paired to it, so the
                    // Outlook item is taken as gone.
                    steps.Add(new SyncStep() { Action = SyncAction.DeleteFromDest, HeaderDest = headerDest });
                }
            }

            // A stable sort: the items of each kind keep the order of the header lists.
            return steps.Where(s => IsAllowed(s.Action)).OrderBy(s => s.Action).ToList();
        }

        private bool IsAllowed(SyncAction action)
        {
            SyncConfig config = SyncConfig;
            bool toDest = action <= SyncAction.DeleteFromDest;
            // DIRECTION_BACKWARD blocks every server-side action and DIRECTION_FORWARD every
            // Outlook-side one; DIRECTION_BOTH blocks neither.
            if (toDest ? config.SyncMode == SyncMode.DIRECTION_BACKWARD : config.SyncMode == SyncMode.DIRECTION_FORWARD)
                return false;
            // Only the server-side actions have per-kind switches. An Outlook-side action that
            // passes the direction check is always allowed.
            switch (action)
            {
                case SyncAction.AddToDest: return config.IsSyncAddFromSrc;
                case SyncAction.UpdateDest: return config.IsSyncUpdateFromSrc;
                case SyncAction.DeleteFromDest: return config.IsSyncDeleteFromSrc;
                default: return true;
            }
        }

        private static void Count(bool? done, SyncStep step, int[] counts, ref int failed)
        {
            // null, a skipped step, counts neither as done nor as failed.
            if (done == true)
                counts[(int)step.Action]++;
            else if (done == false)
                failed++;
        }

        /// <summary>
        /// Runs one step: true when done, null when an add gave nothing back or an AddToSrc meets a
        /// server header that this run just linked (not added), false
        /// when it failed; a failure is logged and raised as SyncException, and the run goes on.
        /// </summary>
        private bool? Commit(SyncStep step, int total, int current)
        {
            // Raised before the work, so a listener sees the step even when it then fails. The
            // message begins with the action name followed by a colon.
            RaiseSyncProgress(total, current, String.Format("{0} {1}: {2}", step.Action, GetEntityName(),
                step.HeaderSrc != null ? GetHeaderSrcLog(step.HeaderSrc) : GetHeaderDestLog(step.HeaderDest)));
            try
            {
                switch (step.Action)
                {
                    case SyncAction.AddToDest:
                    {
                        // The Outlook item is loaded, then added to the server; a null from the
                        // add skips the rest and counts the step as neither done nor failed.
                        TEntityDest entityDest = AddOutlookEntityToInfoFlo(LoadEntityFromOutlook(step.HeaderSrc));
                        if (entityDest == null)
                            return null;
                        THeaderDest headerDest = AddInfoFloHeader(entityDest, step.HeaderSrc);
                        // Recorded so that an AddToSrc step for this same server header later in
                        // this run is skipped.
                        if (headerDest != null)
                            m_linkedDest.Add(headerDest.Id);
                        break;
                    }
                    case SyncAction.UpdateDest:
                    {
                        DateTime lastModified = UpdateOutlookEntityToInfoFlo(LoadEntityFromOutlook(step.HeaderSrc), step.HeaderDest);
                        // Set only after the server update has returned, so an exception leaves
                        // the Outlook header's LastSync as it was. The server's new time then goes
                        // to the header method.
                        step.HeaderSrc.LastSync = step.HeaderSrc.LastModified;
                        UpdateInfoFloHeader(step.HeaderDest, step.HeaderSrc, lastModified);
                        break;
                    }
                    case SyncAction.DeleteFromDest:
                        // HeaderSrc is always null here, since Plan builds DeleteFromDest steps
                        // from server headers alone. The entity is removed before its header.
                        DeleteEntityFromInfoFlo(step.HeaderDest, step.HeaderSrc);
                        DeleteInfoFloHeader(step.HeaderDest);
                        break;
                    case SyncAction.AddToSrc:
                    {
                        if (m_linkedDest.Contains(step.HeaderDest.Id))
                            return null;
                        TEntitySrc entitySrc = AddInfoFloEntityToOutlook(LoadEntityFromInfoFlo(step.HeaderDest));
                        if (entitySrc == null)
                            return null;
                        AddOutlookHeader(entitySrc, step.HeaderDest);
                        break;
                    }
                    case SyncAction.UpdateSrc:
                    {
                        DateTime lastModified = UpdateInfoFloEntityToOutlook(LoadEntityFromInfoFlo(step.HeaderDest), step.HeaderSrc);
                        // The mirror of UpdateDest: the server header counts as synced only once
                        // the Outlook update has returned.
                        step.HeaderDest.LastSync = step.HeaderDest.LastModified;
                        UpdateOutlookHeader(step.HeaderSrc, step.HeaderDest, lastModified);
                        break;
                    }
                    case SyncAction.DeleteFromSrc:
                        DeleteEntityFromOutlook(step.HeaderSrc, step.HeaderDest);
                        DeleteOutlookHeader(step.HeaderSrc);
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from a subclass call is caught here, so one bad item does not end
                // the run.
                m_logger.Error(String.Format("Failed to {0} {1}!", step.Action, GetEntityName()), ex);
                RaiseSyncException(ex);
                return false;
            }
        }

        private void RaiseSyncStart(string message)
        {
            // The handler is copied to a local before the null check, so an unsubscribe in between
            // cannot make the call hit null.
            SyncStartEventHandler handler = SyncStart;
            if (handler != null) handler(this, message);
        }

        private void RaiseSyncProgress(int total, int current, string message)
        {
            SyncProgressEventHandler handler = SyncProgress;
            if (handler != null) handler(this, total, current, message);
        }

        private void RaiseSyncException(Exception ex)
        {
            SyncExceptionEventHandler handler = SyncException;
            if (handler != null) handler(this, ex);
        }

        private void RaiseSyncDone(string message)
        {
            SyncDoneEventHandler handler = SyncDone;
            if (handler != null) handler(this, message);
        }
    }
}
