/*
 * Tests the capture module's Outlook logon and its entry-id lookup against a harness whose module
 * is not started. The first test calls LoadConfig with a literal profile, with the account from
 * TestConfig, and with an unknown profile. Before each later load it clears the static
 * OutlookObj.RdoSession, so each load must open a fresh session, which then has to find the
 * harness store. The second test saves a contact in two folders, the harness contacts folder and a
 * folder in a newly added store. It reads each folder back through a MAPI table SQL query.
 */
using System;

using ADODB;
using PELDEBEX.Client.Outlook.Sync;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Sync;

using Redemption;

using Xunit;

namespace Tests
{
    public class OutlookLogonTests
    {
        [Fact]
        public void LoadConfigLogsOnToAnExistingProfileAndRefusesAnUnknownOne()
        {
            using (ModuleHarness h = new ModuleHarness(start: false))
            {
                h.Module.LoadConfig(new Account() { Profile = "OUTLOOK" });
                Assert.NotNull(OutlookObj.RdoSession.Stores.GetStoreFromID(h.Store.EntryID));

                // Clearing the shared session forces this load to log on again instead of reusing
                // the earlier session.
                OutlookObj.RdoSession = null;
                Account test = h.Module.TestConfig();
                h.Module.LoadConfig(test);
                Assert.NotNull(OutlookObj.RdoSession.Stores.GetStoreFromID(h.Store.EntryID));
                Assert.Equal(new object[] { true, SyncMode.DIRECTION_FORWARD, FolderType.CALENDAR },
                    new object[] { test.Enabled, test.CalendarSyncConfig.SyncMode, Assert.Single(test.CalendarSyncFolders).Type });

                OutlookObj.RdoSession = null;
                // The reload below shows that a failed logon leaves the module able to log on with
                // a valid profile.
                ApplicationException ex = Assert.Throws<ApplicationException>(() => h.Module.LoadConfig(new Account() { Profile = "Nobody" }));
                Assert.Equal("Failed to find Outlook profile 'Nobody'!", ex.Message);
                h.Module.LoadConfig(new Account() { Profile = "OUTLOOK" });
                Assert.NotNull(OutlookObj.RdoSession.Stores.GetStoreFromID(h.Store.EntryID));
            }
        }

        [Fact]
        public void GetEntryIdTakesTheLongTermIdAndFallsBackToEntryId()
        {
            using (ModuleHarness h = new ModuleHarness(start: false))
            {
                RDOFolder pstFolder = RDOMailbox.AddFolder(RDOMailbox.AddStore(ModuleHarness.Profile, rdoAccountType.atPOP3), "Contacts");
                // The query returns EntryID and one more property column; GetEntryId must give the
                // saved item's EntryID for both folders.
                string sql = "SELECT EntryID, \"http://schemas.microsoft.com/mapi/proptag/0x66700102\", FirstName FROM Folder";
                foreach (RDOFolder folder in new[] { h.Contacts, pstFolder })
                {
                    RDOMail contact = folder.Items.Add(rdoItemType.olContactItem);
                    contact.Save();

                    Recordset rows = (Recordset)folder.Items.MAPITable.ExecSQL(sql);
                    Assert.Equal(contact.EntryID, OutlookObj.GetEntryId(rows));
                }
            }
        }
    }
}
