/*
 * Exercises the generic OutlookSync engine through ListSync, a subclass whose two sides are plain
 * lists: SrcItem for Outlook and DestItem for the server. Each override reads or writes those
 * lists and records its change as a string in Calls. Headers are rebuilt from the lists on every
 * run. The link between the sides lives only on the server item: EntryId names the Outlook item,
 * and LastSync and LastSyncExternal hold the times written at the last sync. A private clock moves
 * one minute per Tick, so tests can give each edit a strictly later time, or the same time, and
 * then assert the planned calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Sync;
using PELDEBEX.ServerCluster.Sync.Outlook;

using Xunit;

namespace Tests
{
    public class SyncEngineTests
    {
        #region A small sync part that keeps both sides in lists

        public class SrcHeader : OutlookSyncHeader
        {
            /// <summary>
            /// Name is the only additional key; the tests below show the engine matching unlinked
            /// items and skipping duplicates by it.
            /// </summary>
            public string Name { get; set; }

            protected override IList<string> GetAdditionalKeys()
            {
                return new List<string>() { Name };
            }
        }

        public class DestHeader : SyncHeaderLong
        {
        }

        public class SrcEntity : IOutlookSyncEntity
        {
            /// <summary>
            /// Id, LastModified and DisplayTitle read through this live item, so edits to the list
            /// item show at once.
            /// </summary>
            public SrcItem Item;
            public string Id { get { return Item.Id; } }
            public DateTime LastModified { get { return Item.Modified; } }
            public DateTime LastSync { get; set; }
            public bool IsDeleted { get; set; }
            public string DisplayTitle { get { return Item.Name; } }
        }

        public class DestEntity : OutlookSyncEntity
        {
            public DestItem Item;
        }

        public class SrcItem
        {
            public string Id;
            public string Name;
            public DateTime Modified;
        }

        public class DestItem
        {
            /// <summary>
            /// Each server item gets its own Guid at creation; Dest finds items by it. EntryId
            /// stays null until the item is linked.
            /// </summary>
            public Guid Id = Guid.NewGuid();
            public string Name;
            public DateTime Modified;
            public string EntryId;
            public DateTime LastSync;
            public DateTime LastSyncExternal;
            /// <summary>
            /// Set by DeleteEntityFromInfoFlo and copied into the header's IsDeleted; the row
            /// itself is removed only by DeleteInfoFloHeader.
            /// </summary>
            public bool Deleted;
        }

        public class ListSync : OutlookSync<SrcHeader, DestHeader, SrcEntity, DestEntity>
        {
            private DateTime m_clock = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            /// <summary>
            /// Feeds Outlook ids E1, E2 and so on; it only grows, so a removed id is never handed
            /// out again.
            /// </summary>
            private int m_nextId;

            public List<SrcItem> Outlook = new List<SrcItem>();
            public List<DestItem> Server = new List<DestItem>();
            public List<string> Calls = new List<string>();
            /// <summary>
            /// Allows every delete by default; a test can replace it to refuse chosen server items.
            /// </summary>
            public Func<DestHeader, bool> AllowDelete = h => true;
            /// <summary>
            /// Any item with this name throws on load, on either side, before it is looked up.
            /// </summary>
            public string FailOn;
            public bool FailHeaders;
            /// <summary>
            /// Runs before every entity load; the stop test uses it to call StopSync during the
            /// run.
            /// </summary>
            public Action OnLoad;

            public ListSync(SyncMode mode = SyncMode.DIRECTION_BOTH)
            {
                // All three Outlook-to-server flags start on, so the mode alone picks the
                // directions unless a test turns a flag off.
                SyncConfig = new SyncConfig() { SyncMode = mode, IsSyncAddFromSrc = true, IsSyncUpdateFromSrc = true, IsSyncDeleteFromSrc = true };
            }

            public SyncConfig Config { get { return SyncConfig; } }

            /// <summary>
            /// Each call advances and returns the clock: the first call returns the start time plus
            /// one minute, the second plus two. Later edits are therefore always strictly later.
            /// </summary>
            public DateTime Tick()
            {
                m_clock = m_clock.AddMinutes(1);
                return m_clock;
            }

            public SrcItem AddOutlook(string name)
            {
                SrcItem item = new SrcItem() { Id = "E" + (++m_nextId), Name = name, Modified = Tick() };
                Outlook.Add(item);
                return item;
            }

            public DestItem AddServer(string name)
            {
                // New server items are unlinked: EntryId is null and both sync times keep their
                // default value.
                DestItem item = new DestItem() { Name = name, Modified = Tick() };
                Server.Add(item);
                return item;
            }

            protected override string GetSrcName() { return "Outlook"; }
            protected override string GetDestName() { return "Server"; }
            protected override string GetEntityName() { return "item"; }
            protected override string GetEntityNamePlural() { return "items"; }

            /// <summary>
            /// Builds both header lists from the current lists on each call, so changes a test
            /// makes between runs are always seen.
            /// </summary>
            protected override void GetOutlookAndInfoFloHeaders(out IList<SrcHeader> headerSrcList, out IList<DestHeader> headerDestList)
            {
                if (FailHeaders)
                    throw new ApplicationException("headers");
                headerDestList = Server.Select(d => new DestHeader()
                {
                    Id = d.Id, OutlookEntryId = d.EntryId, LastModified = d.Modified, LastSync = d.LastSync,
                    LastSyncExternal = d.LastSyncExternal, IsDeleted = d.Deleted, Keys = new List<string>() { d.Name }
                }).ToList<DestHeader>();
                // An Outlook header's LastSync comes from the LastSyncExternal of the server item
                // linked to it. For an unlinked item, FirstOrDefault gives the default DateTime.
                headerSrcList = Outlook.Select(s => new SrcHeader()
                {
                    Id = s.Id, Name = s.Name, LastModified = s.Modified,
                    LastSync = Server.Where(d => d.EntryId == s.Id).Select(d => d.LastSyncExternal).FirstOrDefault()
                }).ToList<SrcHeader>();
            }

            /// <summary>
            /// Single throws unless exactly one server item has this Id.
            /// </summary>
            private DestItem Dest(DestHeader header)
            {
                return Server.Single(d => d.Id == header.Id);
            }

            protected override SrcEntity LoadEntityFromOutlook(SrcHeader headerSrc)
            {
                if (OnLoad != null) OnLoad();
                if (headerSrc.Name == FailOn)
                    throw new ApplicationException("load " + FailOn);
                return new SrcEntity() { Item = Outlook.Single(s => s.Id == headerSrc.Id) };
            }

            protected override DestEntity LoadEntityFromInfoFlo(DestHeader headerDest)
            {
                if (OnLoad != null) OnLoad();
                if (Dest(headerDest).Name == FailOn)
                    throw new ApplicationException("load " + FailOn);
                return new DestEntity() { Item = Dest(headerDest) };
            }

            protected override DestEntity AddOutlookEntityToInfoFlo(SrcEntity entitySrc)
            {
                Calls.Add("AddToServer " + entitySrc.Item.Name);
                return new DestEntity() { Item = AddServer(entitySrc.Item.Name) };
            }

            /// <summary>
            /// Writes the link straight onto the new server item and returns null; the next run
            /// rebuilds headers from the lists anyway.
            /// </summary>
            protected override DestHeader AddInfoFloHeader(DestEntity entityDest, SrcHeader headerSrc)
            {
                entityDest.Item.EntryId = headerSrc.Id;
                // Both sides' current times are stored here, which is what lets the second run in
                // AddsEachWayThenASecondRunPlansNothing plan nothing.
                entityDest.Item.LastSync = entityDest.Item.Modified;
                entityDest.Item.LastSyncExternal = headerSrc.LastModified;
                return null;
            }

            protected override SrcEntity AddInfoFloEntityToOutlook(DestEntity entityDest)
            {
                Calls.Add("AddToOutlook " + entityDest.Item.Name);
                return new SrcEntity() { Item = AddOutlook(entityDest.Item.Name) };
            }

            protected override SrcHeader AddOutlookHeader(SrcEntity entitySrc, DestHeader headerDest)
            {
                DestItem dest = Dest(headerDest);
                dest.EntryId = entitySrc.Id;
                // The header's LastModified is still the server item's time, since adding to
                // Outlook does not touch the server item.
                dest.LastSync = headerDest.LastModified;
                dest.LastSyncExternal = entitySrc.LastModified;
                return null;
            }

            protected override DateTime UpdateOutlookEntityToInfoFlo(SrcEntity entitySrc, DestHeader headerDest)
            {
                Calls.Add("UpdateServer " + entitySrc.Item.Name);
                DestItem dest = Dest(headerDest);
                dest.Name = entitySrc.Item.Name;
                // Gives the updated server item a new tick and returns it as the new modification
                // time.
                dest.Modified = Tick();
                return dest.Modified;
            }

            protected override void UpdateInfoFloHeader(DestHeader headerDest, SrcHeader headerSrc, DateTime lastModified)
            {
                DestItem dest = Dest(headerDest);
                dest.EntryId = headerSrc.Id;
                dest.LastSync = lastModified;
                dest.LastSyncExternal = headerSrc.LastSync;
            }

            protected override DateTime UpdateInfoFloEntityToOutlook(DestEntity entityDest, SrcHeader headerSrc)
            {
                Calls.Add("UpdateOutlook " + entityDest.Item.Name);
                SrcItem src = Outlook.Single(s => s.Id == headerSrc.Id);
                src.Name = entityDest.Item.Name;
                src.Modified = Tick();
                return src.Modified;
            }

            protected override void UpdateOutlookHeader(SrcHeader headerSrc, DestHeader headerDest, DateTime lastModified)
            {
                DestItem dest = Dest(headerDest);
                dest.EntryId = headerSrc.Id;
                // Only the Outlook side changed here, so the server's LastSync is kept from the
                // header and only LastSyncExternal takes the new Outlook time.
                dest.LastSync = headerDest.LastSync;
                dest.LastSyncExternal = lastModified;
            }

            protected override void DeleteEntityFromOutlook(SrcHeader headerSrc, DestHeader headerDest)
            {
                Calls.Add("DeleteOutlook " + headerSrc.Name);
                Outlook.RemoveAll(s => s.Id == headerSrc.Id);
            }

            protected override void DeleteOutlookHeader(SrcHeader headerSrc)
            {
                // Removes the server row linked to the deleted Outlook item, so the deletion
                // leaves neither side behind.
                Server.RemoveAll(d => d.EntryId == headerSrc.Id);
            }

            protected override void DeleteEntityFromInfoFlo(DestHeader headerDest, SrcHeader headerSrc)
            {
                Calls.Add("DeleteServer " + Dest(headerDest).Name);
                // A soft delete: the row stays, marked, until DeleteInfoFloHeader removes it.
                Dest(headerDest).Deleted = true;
            }

            protected override void DeleteInfoFloHeader(DestHeader headerDest)
            {
                Server.RemoveAll(d => d.Id == headerDest.Id);
            }

            protected override bool AllowDeleteDest(DestHeader headerDest)
            {
                return AllowDelete(headerDest);
            }

            protected override void OnCommitDestListsCompleted()
            {
                // The stop test checks for this marker to see the server side was still committed;
                // Run filters it out.
                Calls.Add("CommitDest");
            }
        }

        private static List<string> Run(ListSync sync)
        {
            sync.Calls.Clear();
            sync.Sync();
            // Returns only the change calls of this run; the commit marker is dropped so expected
            // lists stay short.
            return sync.Calls.Where(c => c != "CommitDest").ToList();
        }

        /// <summary>
        /// Adds each name to Outlook and syncs once, leaving every name on both sides and linked.
        /// </summary>
        private static ListSync Synced(params string[] names)
        {
            ListSync sync = new ListSync();
            foreach (string name in names)
                sync.AddOutlook(name);
            sync.Sync();
            return sync;
        }

        #endregion

        [Fact]
        public void AddsEachWayThenASecondRunPlansNothing()
        {
            ListSync sync = new ListSync();
            sync.AddOutlook("A");
            sync.AddServer("B");

            Assert.Equal(new[] { "AddToServer A", "AddToOutlook B" }, Run(sync));
            Assert.Equal(new[] { "A", "B" }, sync.Outlook.Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(new[] { "A", "B" }, sync.Server.Select(d => d.Name).OrderBy(n => n));

            Assert.Empty(Run(sync));
        }

        [Fact]
        public void NeverLinkedPairIsMatchedByKeyAndLinked()
        {
            ListSync sync = new ListSync();
            // The server item is created first, so it has the earlier time when both sides are
            // added unlinked.
            sync.AddServer("A").Name = "A";
            sync.AddOutlook("A");

            // Changed on both sides: the later one (Outlook) wins and its update writes the link.
            Assert.Equal(new[] { "UpdateServer A" }, Run(sync));
            Assert.Single(sync.Server);
            Assert.Equal(sync.Outlook[0].Id, sync.Server[0].EntryId);
            Assert.Empty(Run(sync));
        }

        [Fact]
        public void UpdatesFollowTheChangedSideAndTheLaterChangeWins()
        {
            // Tick times for the edits below: A's Outlook edit, B's server edit, then C server, C
            // Outlook, and a single shared tick for D.
            ListSync sync = Synced("A", "B", "C", "D");

            sync.Outlook.Single(s => s.Name == "A").Name = "A1";
            // A was just renamed, so it is found under its new name.
            sync.Outlook.Single(s => s.Name == "A1").Modified = sync.Tick();
            DestItem b = sync.Server.Single(d => d.Name == "B");
            b.Name = "B1";
            b.Modified = sync.Tick();
            // both changed, Outlook later
            DestItem c = sync.Server.Single(d => d.Name == "C");
            c.Name = "C-server";
            c.Modified = sync.Tick();
            SrcItem cSrc = sync.Outlook.Single(s => s.Name == "C");
            cSrc.Name = "C-outlook";
            cSrc.Modified = sync.Tick();
            // both changed at the same time: Outlook wins the tie
            DestItem d = sync.Server.Single(x => x.Name == "D");
            SrcItem dSrc = sync.Outlook.Single(s => s.Name == "D");
            d.Name = "D-server";
            dSrc.Name = "D-outlook";
            d.Modified = dSrc.Modified = sync.Tick();

            // The expected list puts the Outlook-to-server updates first and the single
            // server-to-Outlook update last.
            Assert.Equal(new[] { "UpdateServer A1", "UpdateServer C-outlook", "UpdateServer D-outlook", "UpdateOutlook B1" }, Run(sync));
            Assert.Equal(new[] { "A1", "B1", "C-outlook", "D-outlook" }, sync.Outlook.Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(new[] { "A1", "B1", "C-outlook", "D-outlook" }, sync.Server.Select(x => x.Name).OrderBy(n => n));
            Assert.Empty(Run(sync));

            // Trace: c is stamped at t1, cSrc at t2, c again at t3. The server edit is latest, so
            // C2 is copied to Outlook. Renaming cSrc to C3 without a new tick does not make it
            // win.
            c.Name = "C2";
            c.Modified = sync.Tick();
            cSrc.Modified = sync.Tick();
            cSrc.Name = "C3";
            c.Modified = sync.Tick();
            Assert.Equal(new[] { "UpdateOutlook C2" }, Run(sync));
        }

        [Fact]
        public void DeletesFollowTheDeletedSideWhereAllowed()
        {
            ListSync sync = Synced("A", "B", "C");
            sync.Server.Single(d => d.Name == "A").Deleted = true;
            sync.Outlook.RemoveAll(s => s.Name == "B" || s.Name == "C");
            // The filter refuses to delete C on the server even though it is gone from Outlook.
            sync.AllowDelete = h => sync.Server.Single(d => d.Id == h.Id).Name != "C";

            // B is deleted on the server because it vanished from Outlook. A is deleted in Outlook
            // because it is marked deleted on the server. C gets no call.
            Assert.Equal(new[] { "DeleteServer B", "DeleteOutlook A" }, Run(sync));
            Assert.Empty(sync.Outlook);
            // A and B are gone with their headers; C stays, as its delete was not allowed.
            Assert.Equal(new[] { "C" }, sync.Server.Select(d => d.Name));
            Assert.Empty(Run(sync));
        }

        [Fact]
        public void SecondCopyOfTheSameKeyIsNotAdded()
        {
            ListSync sync = Synced("A");
            // This second A shares its key with the linked A. The two B items share a key with
            // each other, so only one B is added and the server holds A and B.
            sync.AddOutlook("A");
            sync.AddOutlook("B");
            sync.AddOutlook("B");

            Assert.Equal(new[] { "AddToServer B" }, Run(sync));
            Assert.Equal(2, sync.Server.Count);
        }

        [Theory]
        [InlineData(SyncMode.DIRECTION_FORWARD, "AddToServer A")]
        [InlineData(SyncMode.DIRECTION_BACKWARD, "AddToOutlook B")]
        public void SyncModeChoosesTheDirections(SyncMode mode, string expected)
        {
            ListSync sync = new ListSync(mode);
            sync.AddOutlook("A");
            sync.AddServer("B");

            // Each expected value holds a single call, so Split yields a one-element array.
            Assert.Equal(expected.Split('|'), Run(sync));
        }

        [Theory]
        [InlineData("add", "UpdateServer A1|DeleteServer B")]
        [InlineData("update", "AddToServer C|DeleteServer B")]
        [InlineData("delete", "AddToServer C|UpdateServer A1")]
        public void EachFlagGatesItsOutlookToServerChange(string off, string expected)
        {
            ListSync sync = Synced("A", "B");
            sync.Outlook.Single(s => s.Name == "A").Name = "A1";
            sync.Outlook.Single(s => s.Name == "A1").Modified = sync.Tick();
            sync.Outlook.RemoveAll(s => s.Name == "B");
            sync.AddOutlook("C");
            sync.Config.IsSyncAddFromSrc = off != "add";
            sync.Config.IsSyncUpdateFromSrc = off != "update";
            sync.Config.IsSyncDeleteFromSrc = off != "delete";

            Assert.Equal(expected.Split('|'), Run(sync));
        }

        [Fact]
        public void FailedItemIsReportedAndTheOthersStillSync()
        {
            // B fails on load; A from Outlook and C from the server still have to go through.
            ListSync sync = new ListSync() { FailOn = "B" };
            sync.AddOutlook("A");
            sync.AddOutlook("B");
            sync.AddServer("C");
            List<Exception> errors = new List<Exception>();
            sync.SyncException += (s, ex) => errors.Add(ex);

            Assert.Equal(new[] { "AddToServer A", "AddToOutlook C" }, Run(sync));
            // The failure reaches SyncException once, carrying the load message.
            Assert.Equal("load B", Assert.Single(errors).Message);
        }

        [Fact]
        public void HeaderLoadFailureGivesSyncExceptionThenSyncDone()
        {
            // Header building throws before any item is planned.
            ListSync sync = new ListSync() { FailHeaders = true };
            List<string> events = new List<string>();
            sync.SyncException += (s, ex) => events.Add("exception " + ex.Message);
            sync.SyncDone += (s, message) => events.Add("done");

            sync.Sync();

            // SyncDone still fires after the header failure, and after SyncException.
            Assert.Equal(new[] { "exception headers", "done" }, events);
        }

        [Fact]
        public void StopSyncStopsBeforeTheNextItemAndStillClosesTheServerSide()
        {
            ListSync sync = new ListSync();
            sync.AddOutlook("A");
            sync.AddOutlook("B");
            sync.AddServer("C");
            // StopSync is called during the first load. A is still added, no later item is loaded,
            // progress is reported once with 1, and the server side is still committed.
            sync.OnLoad = () => sync.StopSync();
            List<int> progress = new List<int>();
            sync.SyncProgress += (s, total, current, message) => progress.Add(current);

            sync.Sync();

            Assert.Equal(new[] { "AddToServer A", "CommitDest" }, sync.Calls);
            Assert.Equal(new[] { 1 }, progress);
        }
    }
}
