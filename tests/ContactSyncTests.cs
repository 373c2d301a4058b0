/*
 * Checks contact sync between the account's Outlook contact folders and server contacts, together
 * with their companies and categories. Most tests build the harness with start: false and drive a
 * ContactSync directly through Run, which logs in, wires the events, loads the account's config
 * and folders, and calls Sync. The first test goes through SyncNow with category sync on as well.
 * Helpers seed contacts, companies, categories and Primary relations through Shared and read them
 * back mostly through ServerProvider.Server. The tests cover field mapping each way, slot
 * placement by label, later updates, deletes limited to configured folders, and a following run
 * that reports NoChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Outlook.Sync;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Property;

using Redemption;

using FolderType = PELDEBEX.ServerCluster.Email.Capture.FolderType;

using Xunit;

namespace Tests
{
    public class ContactSyncTests
    {
        /// <summary>
        /// Summary of a run that changed nothing. Tests match it with EndsWith, so any prefix on
        /// the event text is ignored.
        /// </summary>
        private const string NoChange = "contact sync done: 0 added, 0 updated, 0 deleted in InfoFlo; 0 added, 0 updated, 0 deleted in Outlook; 0 failed.";

        /// <summary>
        /// The item is added without being saved; callers set more fields and call Save themselves.
        /// </summary>
        private static RDOContactItem NewContact(RDOFolder folder, string first, string last)
        {
            RDOContactItem c = (RDOContactItem)folder.Items.Add(rdoItemType.olContactItem);
            c.FirstName = first;
            c.LastName = last;
            return c;
        }

        private static RDOContactItem InOutlook(RDOFolder folder, string last)
        {
            // Finds a contact by exact last name. Null means absent, and SingleOrDefault throws if
            // two contacts match.
            return folder.Items.Cast<RDOContactItem>().SingleOrDefault(c => c.LastName == last);
        }

        private static ContactLong OnServer(string last)
        {
            // Deleted headers are skipped, and each remaining contact is read in full through
            // Shared to match by last name. A null result shows that a delete reached the server.
            return ServerProvider.Server.ContactDB.LoadAllContactHeaders().Where(x => !x.IsDeleted)
                .Select(x => Shared.ContactDB.Read(x.Id)).SingleOrDefault(c => c.Contact.LastName == last);
        }

        // A root category unless a parent is given; header: as if the category part had synced it.
        private static Guid Category(string name, bool header, Guid? parentId = null)
        {
            Category category = new Category() { Name = name, ParentId = parentId ?? Shared.CategoryDB.GetCategoryRoot().CategoryId };
            Guid id = Shared.CategoryDB.Insert(null, new CategoryLong() { Category = category });
            // The header holds only the id. In the default-folder test, only a root category with
            // such a header ends up in the Outlook Categories field.
            if (header)
                ServerProvider.Server.CategoryDB.SaveOrUpdateCategoryHeaders(new CategoryHeaderLong() { Id = id });
            return id;
        }

        private static Guid ServerContact(string first, string last, EmailAddress[] emails = null, PhoneNumber[] phones = null, PostAddress[] addresses = null)
        {
            // Omitted lists become empty arrays, so a seeded contact never carries null
            // collections.
            return Shared.ContactDB.Insert(null, new ContactLong()
            {
                Contact = new Contact() { FirstName = first, LastName = last },
                EmailAddresses = emails ?? new EmailAddress[0],
                PhoneNumbers = phones ?? new PhoneNumber[0],
                PostAddresses = addresses ?? new PostAddress[0]
            });
        }

        private static void Relate(EntityType leftType, Guid leftId, Guid contactId)
        {
            // Stores a Primary relation with the contact on the right side, which is the form
            // Related reads back.
            Shared.EntityRelationDB.Insert(null, new EntityRelationItem(leftType, leftId, EntityType.Contact, contactId, EntityRelationType.Primary));
        }

        private static Guid[] Related(Guid contactId, EntityType type)
        {
            return ServerProvider.Server.EntityRelationDB.ListAllIds(EntityType.Contact, contactId, type, EntityRelationType.Primary);
        }

        private static PhoneNumber Phone(string label, string number, bool isDefault = false)
        {
            return new PhoneNumber() { Label = label, Number = number, IsDefault = isDefault };
        }

        private static EmailAddress Mail(string label, string address)
        {
            return new EmailAddress() { Label = label, Address = address };
        }

        // Runs the contact part as the module creates it; returns its summary, fails on any exception.
        private static string Run(ModuleHarness h)
        {
            OutlookObj.LoginSession(ModuleHarness.Profile);
            ContactSync sync = new ContactSync();
            string done = null;
            List<Exception> errors = new List<Exception>();
            // Keeps the last summary raised. done stays null if SyncDone never fires, which makes
            // the callers' string checks fail.
            sync.SyncDone += (s, m) => done = m;
            sync.SyncException += (s, e) => errors.Add(e);
            sync.LoadConfig(h.Account.ContactSyncConfig, h.Account.ContactSyncFolders);
            sync.Sync();
            // Exceptions reported through SyncException fail the test once Sync returns.
            Assert.Empty(errors);
            return done;
        }

        [Fact]
        public void SyncNowKeepsOutlookContactsAndServerContactsInStep()
        {
            using (ModuleHarness h = new ModuleHarness(categories: true, contacts: true))
            {
                Guid vip = Category("VIP", false);
                // The Outlook contact gets a padded first name, a company and a category, while
                // the server contact is related to a company and to VIP; one run must add one
                // contact to each side.
                RDOContactItem ann = NewContact(h.Contacts, " Ann ", "Lee");
                ann.Email1Address = "ann@corp.com";
                ann.CompanyName = "Acme";
                ann.Categories = "VIP";
                ann.Save();
                Guid globex = Shared.CompanyDB.Insert(null, new CompanyLong() { Company = new Company() { CompanyName = "Globex" } });
                Guid bob = ServerContact("Bob", "Smith", new[] { Mail(null, "bob@b.com") }, new[] { Phone("Work:", "111") });
                Relate(EntityType.Company, globex, bob);
                Relate(EntityType.Category_Deprecated, vip, bob);

                Assert.Contains(h.SyncNow(), e => e.EndsWith("contact sync done: 1 added, 0 updated, 0 deleted in InfoFlo; 1 added, 0 updated, 0 deleted in Outlook; 0 failed."));

                ContactLong sAnn = OnServer("Lee");
                Assert.Equal("Ann", sAnn.Contact.FirstName);
                // The first name arrives trimmed, and the company named in Outlook becomes a
                // relation to the server company of that name.
                Assert.Equal(Shared.CompanyDB.GetCompaniesFromName("Acme"), Related(sAnn.Contact.Id, EntityType.Company));
                Assert.Equal(new[] { vip }, Related(sAnn.Contact.Id, EntityType.Category_Deprecated));
                RDOContactItem oBob = InOutlook(h.Contacts, "Smith");
                // The server contact's unlabelled email, its Work: phone, its company relation and
                // its category all land in the matching Outlook fields.
                Assert.Equal(new[] { "bob@b.com", "111", "Globex", "VIP" }, new[] { oBob.Email1Address, oBob.BusinessTelephoneNumber, oBob.CompanyName, oBob.Categories });

                DateTime annTime = ann.LastModificationTime;
                Assert.Contains(h.SyncNow(), e => e.EndsWith(NoChange));
                // The repeat run reports no change and leaves the Outlook item's modification time
                // alone, so an item already in step is not saved again.
                Assert.Equal(annTime, ann.LastModificationTime);
            }
        }

        [Fact]
        public void OutlookContactsBecomeServerContactsWithTheirCompaniesAndRootCategories()
        {
            using (ModuleHarness h = new ModuleHarness(contacts: true, start: false))
            {
                Guid vip = Category("VIP", false);
                Guid globex = Shared.CompanyDB.Insert(null, new CompanyLong()
                {
                    Company = new Company() { CompanyName = "Globex" },
                    PhoneNumbers = new[] { Phone(null, "300", true) },
                    PostAddresses = new[] { new PostAddress() { Street = "1 Main St", City = "Springfield", IsDefault = true } }
                });
                // Registers an Exchange-style address with its SMTP form, so Email1 resolves to
                // that SMTP address. Email2 differs from it only by case, and the expected list
                // shows that address once.
                RDOMailbox.AddExchangeAddress(ModuleHarness.Profile, "/o=Org/cn=ann", "ann@corp.com");
                RDOContactItem ann = NewContact(h.Contacts, "  Ann ", " Lee ");
                ann.MiddleName = "M";
                ann.JobTitle = "CTO";
                ann.Title = "Dr.";
                ann.WebPage = "ann.example.com";
                ann.Body = "notes";
                ann.Email1Address = "/o=Org/cn=ann";
                ann.Email2Address = "ANN@corp.com";
                ann.Email3Address = "ann@home.com";
                ann.BusinessTelephoneNumber = "+1 (555) 100";
                ann.MobileTelephoneNumber = "200";
                ann.HomeAddressCity = "Nowhere";
                ann.BusinessAddressStreet = "1 Main St";
                ann.OtherAddressStreet = "2 Side St";
                ann.CompanyName = " Acme ";
                // The company's main phone goes to the company, not to the contact's phone list.
                ann.CompanyMainTelephoneNumber = "300";
                // Unknown matches no server category and creates none, so only VIP is related.
                ann.Categories = "VIP,Unknown";
                ann.Save();
                // This contact's company name differs from the existing company only by case, and
                // its company phone and business address match that company's.
                RDOContactItem kay = NewContact(h.Contacts, "Cy", "Kay");
                kay.CompanyName = "globex";
                kay.CompanyMainTelephoneNumber = "300";
                kay.BusinessAddressStreet = "1 Main St";
                kay.BusinessAddressCity = "Springfield";
                kay.HomeAddressStreet = "7 Home Rd";
                kay.Save();
                // An item with a company but no names yields a company and no server contact, as
                // the final header count of two shows.
                RDOContactItem firm = (RDOContactItem)h.Contacts.Items.Add(rdoItemType.olContactItem);
                firm.CompanyName = "Initech";
                firm.CompanyMainTelephoneNumber = "400";
                firm.Save();

                Run(h);

                ContactLong s = OnServer("Lee");
                Contact c = s.Contact;
                // Title maps to Prefix, WebPage to Homepage and Body to Comment, and the names are
                // trimmed.
                Assert.Equal(new[] { "Ann", "Lee", "M", "CTO", "Dr.", "ann.example.com", "notes" },
                    new[] { c.FirstName, c.LastName, c.MiddleName, c.JobTitle, c.Prefix, c.Homepage, c.Comment });
                Assert.Equal(new[] { "ann@corp.com", "ann@home.com" }, s.EmailAddresses.Select(e => e.Address));
                Assert.Equal(new[] { true, false }, s.EmailAddresses.Select(e => e.IsDefault));
                // Labels come from the Outlook field, and the first email, phone and address each
                // become the default. The home address holding only a city appears on neither the
                // contact nor its company.
                Assert.Equal(new[] { "Business:+1 (555) 100", "Mobile:200" }, s.PhoneNumbers.Select(p => p.Label + p.ToString()));
                Assert.Equal(new[] { true, false }, s.PhoneNumbers.Select(p => p.IsDefault));
                Assert.Equal(new[] { "Business:1 Main St", "Other:2 Side St" }, s.PostAddresses.Select(a => a.Label + a.Street));
                Assert.Equal(new[] { true, false }, s.PostAddresses.Select(a => a.IsDefault));
                Assert.Equal(new[] { vip }, Related(c.Id, EntityType.Category_Deprecated));

                // A new company is created from the trimmed name even though the seeded company
                // holds the same phone and street, so the match is by name. It takes the contact's
                // business and other streets.
                Guid acme = Shared.CompanyDB.GetCompaniesFromName("Acme").Single();
                Assert.Equal(new[] { acme }, Related(c.Id, EntityType.Company));
                CompanyLong company = Shared.CompanyDB.Read(acme);
                Assert.Equal(new[] { "Acme", "300", "1 Main St", "2 Side St" },
                    new[] { company.Company.CompanyName, company.PhoneNumbers.Single().Number }.Concat(company.PostAddresses.Select(a => a.Street)));
                // The second contact joins the existing company by a case-insensitive name match.
                // The company gains the home street ahead of its own, and the matching phone and
                // business address are not added twice.
                Assert.Equal(new[] { globex }, Related(OnServer("Kay").Contact.Id, EntityType.Company));
                company = Shared.CompanyDB.Read(globex);
                Assert.Equal(new[] { "300", "7 Home Rd", "1 Main St" }, company.PhoneNumbers.Select(p => p.Number).Concat(company.PostAddresses.Select(a => a.Street)));
                company = Shared.CompanyDB.Read(Shared.CompanyDB.GetCompaniesFromName("Initech").Single());
                Assert.Equal("400", company.PhoneNumbers.Single().Number);
                Assert.Equal(2, ServerProvider.Server.ContactDB.LoadAllContactHeaders().Count);
            }
        }

        [Fact]
        public void ServerContactIsCreatedInTheDefaultFolderByLabelsThenInOrder()
        {
            using (ModuleHarness h = new ModuleHarness(contacts: true, start: false))
            {
                // A second folder is configured ahead of the default one, yet the server contact
                // is created only in the default folder.
                RDOFolder second = RDOMailbox.AddFolder(h.Store, "More contacts");
                h.Account.ContactSyncFolders.Insert(0, ModuleHarness.Folder(second, FolderType.CONTACT, false));
                Guid vip = Category("VIP", true);
                Guid[] categories = { vip, Category("NoHeader", false), Category("Child", true, vip) };
                Guid company = Shared.CompanyDB.Insert(null, new CompanyLong()
                {
                    Company = new Company() { CompanyName = "Globex" },
                    PhoneNumbers = new[] { Phone(null, "900"), Phone(null, "901", true) },
                    PostAddresses = new[] { new PostAddress() { Street = "9 Elm", City = "Shelbyville", IsDefault = true } }
                });
                // Emails: labels are placed first, so the c address takes Email 3 and the d
                // address finds its slot taken. The rest then fill free slots in list order: a
                // goes to Email1 and d to Email2.
                Guid bob = ServerContact("Bob", "Smith",
                    new[] { Mail("Email 3:", "c@x.com"), Mail(null, "a@x.com"), Mail("Email 3:", "d@x.com") },
                    new[] { Phone(null, "1"), Phone("Work:", "2"), Phone("Home:", "3"), Phone("Mobile", "4"), Phone("Work:", "5"), Phone(null, "6"), Phone(null, "7"), Phone(null, "8") },
                    new[] { new PostAddress() { Street = "5 Oak" }, new PostAddress() { Label = "Home:", Street = "6 Pine" }, new PostAddress() { Street = "7 Ash" }, new PostAddress() { Label = "Other:", Street = "8 Fir" } });
                Relate(EntityType.Company, company, bob);
                foreach (Guid category in categories)
                    Relate(EntityType.Category_Deprecated, category, bob);

                Run(h);

                Assert.Empty(second.Items.Cast<RDOContactItem>());
                RDOContactItem o = InOutlook(h.Contacts, "Smith");
                Assert.Equal(new[] { "a@x.com", "d@x.com", "c@x.com" }, new[] { o.Email1Address, o.Email2Address, o.Email3Address });
                // Phones: Work: 2, Home: 3 and Mobile 4 (whose label lacks a colon) take their
                // slots by label. Of the rest, in list order, 1 fills Business2 and 5, whose Work
                // slot is taken, fills Home2.
                Assert.Equal(new[] { "2", "1", "3", "5", "4" },
                    new[] { o.BusinessTelephoneNumber, o.Business2TelephoneNumber, o.HomeTelephoneNumber, o.Home2TelephoneNumber, o.MobileTelephoneNumber });
                // Addresses: the Home: and Other: ones go by label, and the second unlabelled one
                // fills Mailing. The business address comes from the company, and the first
                // unlabelled one appears in none of these fields.
                Assert.Equal(new[] { "6 Pine", "7 Ash", "8 Fir" }, new[] { o.HomeAddressStreet, o.MailingAddressStreet, o.OtherAddressStreet });
                // The company's default phone, 901, is used instead of its first phone, 900, and
                // the company's default address fills the business address.
                Assert.Equal(new[] { "Globex", "901", "9 Elm", "Shelbyville" }, new[] { o.CompanyName, o.CompanyMainTelephoneNumber, o.BusinessAddressStreet, o.BusinessAddressCity });
                // Only the root category with a header is written; the root one without a header
                // and the child one with a header are left out.
                Assert.Equal("VIP", o.Categories);
            }
        }

        [Fact]
        public void ChangesAfterASyncReachTheOtherSide()
        {
            using (ModuleHarness h = new ModuleHarness(contacts: true, start: false))
            {
                RDOContactItem ann = NewContact(h.Contacts, "Ann", "Lee");
                ann.Save();
                Guid bob = ServerContact("Bob", "Smith");
                Run(h);

                // Changes are made on both sides between runs: a new job title, company and
                // business street in Outlook, and a new job title and email on the server.
                ann.JobTitle = "CEO";
                ann.CompanyName = "Initech";
                ann.BusinessAddressStreet = "3 Work Way";
                ann.Save();
                ContactLong sBob = Shared.ContactDB.Read(bob);
                sBob.Contact.JobTitle = "CFO";
                sBob.EmailAddresses = new[] { Mail(null, "bob@b.com") };
                Shared.ContactDB.Update(null, sBob);

                Assert.EndsWith("1 updated, 0 deleted in InfoFlo; 0 added, 1 updated, 0 deleted in Outlook; 0 failed.", Run(h));
                ContactLong sAnn = OnServer("Lee");
                Assert.Equal("CEO", sAnn.Contact.JobTitle);
                Guid initech = Shared.CompanyDB.GetCompaniesFromName("Initech").Single();
                Assert.Equal(new[] { initech }, Related(sAnn.Contact.Id, EntityType.Company));
                // The newly named company is created, and it takes the contact's business street.
                Assert.Equal("3 Work Way", Shared.CompanyDB.Read(initech).PostAddresses.Single().Street);
                RDOContactItem oBob = InOutlook(h.Contacts, "Smith");
                Assert.Equal(new[] { "CFO", "bob@b.com" }, new[] { oBob.JobTitle, oBob.Email1Address });
                // A third run reports no change, so the updates did not bounce back.
                Assert.EndsWith(NoChange, Run(h));
            }
        }

        [Fact]
        public void DeletesReachTheOtherSideOnlyFromConfiguredFolders()
        {
            using (ModuleHarness h = new ModuleHarness(contacts: true, start: false))
            {
                RDOFolder other = RDOMailbox.AddFolder(h.Store, "Other contacts");
                // This folder is appended after the default folder, so it sits at index 1 for the
                // RemoveAt below.
                h.Account.ContactSyncFolders.Add(ModuleHarness.Folder(other, FolderType.CONTACT, false));
                NewContact(h.Contacts, "Ann", "Lee").Save();
                NewContact(other, "Cy", "Kay").Save();
                Guid bob = ServerContact("Bob", "Smith");
                Run(h);

                Shared.ContactDB.Delete(null, bob);
                InOutlook(h.Contacts, "Lee").Delete();
                InOutlook(other, "Kay").Delete();
                // The folder is dropped from the config after its contact was deleted in Outlook,
                // so that delete must not reach the server.
                h.Account.ContactSyncFolders.RemoveAt(1);
                Assert.EndsWith("0 added, 0 updated, 1 deleted in InfoFlo; 0 added, 0 updated, 1 deleted in Outlook; 0 failed.", Run(h));

                Assert.Null(InOutlook(h.Contacts, "Smith"));
                Assert.Null(OnServer("Lee"));
                // Only the default folder's delete and the server delete count, one on each side;
                // the contact from the dropped folder stays on the server.
                Assert.NotNull(OnServer("Kay"));
                Assert.EndsWith(NoChange, Run(h));
            }
        }
    }
}
