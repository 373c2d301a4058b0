/*
 * Checks that a sync run reconciles the mailbox's category list with the server's root categories
 * in both directions. Each test seeds categories on one or both sides through the static helpers
 * and calls SyncNow on the harness. It then compares names, owners and colours, and the link that
 * each server category's header holds to an Outlook category id. A further SyncNow whose summary
 * equals Nothing shows that the first run left both sides settled. Start must run first, because
 * it logs in the session that the Outlook helpers read through RdoSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Outlook.Sync;
using PELDEBEX.Library.Common;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Entity;

using Redemption;

using Xunit;

using G = PELDEBEX.Client.Global.Global;

namespace Tests
{
    /// <summary>
    /// Category sync: the Outlook category list and the server's root categories, both
    /// ways, through the module's SyncNow on the mailbox and server stand-ins.
    /// </summary>
    public class CategorySyncTests
    {
        /// <summary>
        /// Summary of a run that changed nothing. Tests compare it with each event's text after the
        /// first ": ", so whatever comes before that separator is ignored.
        /// </summary>
        private const string Nothing = "Outlook category sync done: 0 added, 0 updated, 0 deleted in InfoFlo; 0 added, 0 updated, 0 deleted in Outlook; 0 failed.";

        #region Helpers

        /// <summary>
        /// The colour is set before any sync because server categories created in Outlook take it,
        /// as the Green and None tests check. The login gives the Outlook helpers a session to
        /// read.
        /// </summary>
        private static ModuleHarness Start(CategoryColor color)
        {
            ModuleHarness h = new ModuleHarness(categories: true);
            h.Account.CategoryColor = color;
            OutlookObj.LoginSession(ModuleHarness.Profile);
            return h;
        }

        private static Guid Root
        {
            get { return Shared.CategoryDB.GetCategoryRoot().CategoryId; }
        }

        private static RDOCategory AddOutlook(string name)
        {
            return OutlookObj.RdoSession.Categories.Add(name, rdoCategoryColor.olCategoryColorBlue, null);
        }

        private static Guid AddServer(string name, Guid owner, Guid? parent = null)
        {
            // The parent defaults to the root, so the category takes part in sync. Passing a
            // parent makes it a child, which the tests use for categories that sync must not treat
            // as root ones.
            return Shared.CategoryDB.Insert("test", new CategoryLong() { Category = new Category() { ParentId = parent ?? Root, Name = name, OwnerId = owner } });
        }

        private static List<RDOCategory> Outlook()
        {
            return OutlookObj.RdoSession.Categories.Cast<RDOCategory>().ToList();
        }

        private static RDOCategory Outlook(string name)
        {
            // Name match is exact and case-sensitive. Null means absent, which the rename and
            // delete tests rely on, and SingleOrDefault throws if two categories share a name.
            return Outlook().SingleOrDefault(c => c.Name == name);
        }

        // The server's live root categories.
        private static List<Category> Server()
        {
            // Only direct children of the root are listed, so a category made under Parent or
            // WithChild never appears here.
            return ServerProvider.Server.CategoryDB.CategoriesFromParentId(Root).ToList();
        }

        private static Category Server(string name)
        {
            return Server().SingleOrDefault(c => c.Name == name);
        }

        private static string LinkOf(Guid categoryId)
        {
            // The header's OutlookEntryId is the link to an Outlook category. The result is null
            // when there is no header or no entry id, which is how the tests see an unlinked or
            // deleted category.
            CategoryHeaderLong header = ServerProvider.Server.CategoryDB.LoadCategoryHeader(categoryId);
            return header == null ? null : header.OutlookEntryId;
        }

        private static void RenameOnServer(Guid id, string name)
        {
            CategoryLong category = Shared.CategoryDB.Read(id);
            category.Category.Name = name;
            Shared.CategoryDB.Update("test", category);
        }

        private static List<string> Failures(List<string> events)
        {
            // Sync failures are read from the event texts naming AccountSyncException, so tests
            // assert that this list is empty rather than expecting a throw.
            return events.Where(e => e.Contains("AccountSyncException")).ToList();
        }

        #endregion

        [Fact]
        public void SyncNow_KeepsOutlookCategoriesAndServerRootCategoriesInStep()
        {
            using (ModuleHarness h = Start(CategoryColor.Green))
            {
                // One category is seeded on each side. After one run both sides hold both: Work is
                // owned by the login user, and each server category is linked to its Outlook id.
                RDOCategory work = AddOutlook("Work");
                AddServer("Projects", G.LoginUserId);

                List<string> events = h.SyncNow();

                Assert.Empty(Failures(events));
                Assert.Equal(new[] { "Projects", "Work" }, Server().Select(c => c.Name).OrderBy(n => n));
                Assert.Equal(G.LoginUserId, Server("Work").OwnerId);
                Assert.Equal(work.CategoryID, LinkOf(Server("Work").Id));
                RDOCategory projects = Outlook("Projects");
                Assert.NotNull(projects);
                // This category was made in Outlook from the server side, so it carries the
                // account colour set in Start.
                Assert.Equal(rdoCategoryColor.olCategoryColorGreen, projects.Color);
                Assert.Equal(projects.CategoryID, LinkOf(Server("Projects").Id));
                Assert.Equal(2, Outlook().Count);

                // A second run must report zero changes everywhere, which shows the links keep
                // categories from being copied again.
                Assert.Contains(Nothing, h.SyncNow().Select(e => e.Substring(e.IndexOf(": ") + 2)));
            }
        }

        [Fact]
        public void NewCategories_SameNameRootCategoryIsReused_ColourNoneGivesNoColour()
        {
            using (ModuleHarness h = Start(CategoryColor.None))
            {
                RDOCategory same = AddOutlook("Same");
                RDOCategory nested = AddOutlook("Nested");
                // The server's "same" differs from Outlook's "Same" only by case and is reused.
                // The server's Nested sits under Parent, which is owned by another user, so Nested
                // is not a root category.
                Guid sameId = AddServer("same", G.LoginUserId);
                Guid nestedId = AddServer("Nested", G.LoginUserId, AddServer("Parent", Guid.NewGuid()));
                AddServer("Plain", G.LoginUserId);

                List<string> events = h.SyncNow();

                // The root's "same" is reused and linked, and not added to Outlook again; "Nested"
                // below another category is not a root one.
                Assert.Empty(Failures(events));
                Assert.Equal(new[] { "Nested", "Parent", "Plain", "same" }, Server().Select(c => c.Name).OrderBy(n => n));
                Assert.Equal(same.CategoryID, LinkOf(sameId));
                Assert.Equal(nested.CategoryID, LinkOf(Server("Nested").Id));
                // The Outlook Nested produced a new root category instead of linking the child
                // one, which stays without a link.
                Assert.Null(LinkOf(nestedId));
                Assert.Equal(1, Outlook().Count(c => c.Name.Equals("same", StringComparison.OrdinalIgnoreCase)));
                // With CategoryColor.None, categories made in Outlook from server ones get no
                // colour; this includes Parent, which another user owns.
                Assert.Equal(rdoCategoryColor.olCategoryColorNone, Outlook("Plain").Color);
                Assert.Equal(rdoCategoryColor.olCategoryColorNone, Outlook("Parent").Color);
                Assert.Contains(Nothing, h.SyncNow().Select(e => e.Substring(e.IndexOf(": ") + 2)));
            }
        }

        [Fact]
        public void Renames_ReachTheOtherSide_ExceptOnACategoryOwnedByAnotherUser()
        {
            using (ModuleHarness h = Start(CategoryColor.Red))
            {
                RDOCategory mine = AddOutlook("Mine");
                Guid fromServer = AddServer("FromServer", G.LoginUserId);
                Guid theirs = AddServer("Theirs", Guid.NewGuid());
                h.SyncNow();
                Guid mineId = Server("Mine").Id;

                // Renames happen on both sides between two runs. Theirs is owned by another user,
                // so its Outlook rename must not reach the server.
                mine.Name = "Mine renamed";
                RenameOnServer(fromServer, "FromServer renamed");
                Outlook("Theirs").Name = "Theirs renamed";
                List<string> events = h.SyncNow();

                Assert.Empty(Failures(events));
                Assert.Equal("Mine renamed", Shared.CategoryDB.Read(mineId).Category.Name);
                // The server id and link are kept, so the rename updated the existing category
                // rather than replacing it.
                Assert.Equal(mine.CategoryID, LinkOf(mineId));
                Assert.NotNull(Outlook("FromServer renamed"));
                Assert.Null(Outlook("FromServer"));
                Assert.Equal("Theirs", Shared.CategoryDB.Read(theirs).Category.Name);
                // Counts stay at three on each side, so no rename produced an extra category.
                Assert.Equal(3, Outlook().Count);
                Assert.Equal(3, Server().Count);
            }
        }

        [Fact]
        public void Deletes_ReachTheOtherSide_ServerOnlyForOwnCategoriesWithoutChildren()
        {
            using (ModuleHarness h = Start(CategoryColor.Red))
            {
                Guid goneOnServer = AddServer("GoneOnServer", G.LoginUserId);
                Guid own = AddServer("Own", G.LoginUserId);
                Guid theirs = AddServer("Theirs", Guid.NewGuid());
                Guid withChild = AddServer("WithChild", G.LoginUserId);
                AddServer("Child", G.LoginUserId, withChild);
                h.SyncNow();
                // The first run must link GoneOnServer, so that deleting it on the server leaves
                // an Outlook entry for sync to remove.
                string goneEntry = LinkOf(goneOnServer);
                Assert.NotNull(goneEntry);

                Shared.CategoryDB.Delete(this, goneOnServer);
                foreach (string name in new[] { "Own", "Theirs", "WithChild" })
                    Outlook(name).Delete();
                List<string> events = h.SyncNow();

                Assert.Empty(Failures(events));
                Assert.DoesNotContain(Outlook(), c => c.CategoryID == goneEntry);
                Assert.Null(LinkOf(goneOnServer));
                Assert.Null(Server("Own"));
                Assert.Null(LinkOf(own));
                // Theirs, owned by another user, and WithChild, which has a child, stay on the
                // server with their links. Their Outlook entries are gone, and the run does not
                // recreate them there.
                Assert.NotNull(Server("Theirs"));
                Assert.NotNull(LinkOf(theirs));
                Assert.NotNull(Server("WithChild"));
                Assert.NotNull(LinkOf(withChild));
                Assert.Empty(Outlook());
            }
        }

        [Fact]
        public void Times_SecondSyncNowChangesNothingInAnyTimeZone_FutureLastUsedIsNotNewer()
        {
            // Outlook's LastTimeUsed is local time; a zone away from UTC shows a mix-up with the
            // server's UTC times.
            using (new TimeZoneScope("Etc/GMT+5"))
            {
                using (ModuleHarness h = Start(CategoryColor.Red))
                {
                    AddOutlook("FromOutlook");
                    Guid fromServer = AddServer("FromServer", G.LoginUserId);
                    h.SyncNow();

                    // In a zone away from UTC the second run still reports no change, so untouched
                    // categories are not seen as changed by the local-versus-UTC time comparison.
                    Assert.Contains(Nothing, h.SyncNow().Select(e => e.Substring(e.IndexOf(": ") + 2)));

                    // A last-used time in the future does not make Outlook's side the newer one.
                    Outlook("FromServer").LastTimeUsed = DateTime.Now.AddDays(1);
                    // The server rename comes after the future time is set, and the server still
                    // wins: it keeps the new name, and Outlook takes it.
                    RenameOnServer(fromServer, "Renamed on server");
                    Assert.Empty(Failures(h.SyncNow()));

                    Assert.Equal("Renamed on server", Shared.CategoryDB.Read(fromServer).Category.Name);
                    Assert.NotNull(Outlook("Renamed on server"));
                }
            }
        }
    }
}
