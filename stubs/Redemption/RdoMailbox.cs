// Stand-in for the Redemption RDO library: the in-memory Outlook mailbox (profiles, stores, folders,
// categories) and its seeding entry RDOMailbox (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Redemption
{
    // Seeding entry for tests and the example; items are added through the RDO members themselves.
    public static class RDOMailbox
    {
        private static readonly List<MemProfile> m_profiles = new List<MemProfile>();

        internal static IList<MemProfile> Profiles
        {
            get { return m_profiles; }
        }

        public static void Reset()
        {
            m_profiles.Clear();
        }

        // Creates the profile when it is missing; every seeded store gets an account of the given type.
        public static RDOStore AddStore(string profileName, rdoAccountType accountType)
        {
            MemProfile profile = FindProfile(profileName);
            if (profile == null)
            {
                profile = new MemProfile(profileName);
                m_profiles.Add(profile);
            }
            MemStore store = new MemStore(profile, new MemAccount(accountType));
            profile.Stores.Add(store);
            return store;
        }

        public static RDOFolder AddFolder(RDOStore store, string folderName)
        {
            MemStore memStore = (MemStore)store;
            MemFolder folder = new MemFolder(memStore, folderName);
            memStore.Folders.Add(folder);
            return folder;
        }

        // Registers an Exchange (EX) address with its SMTP address and returns the address entry id.
        // A contact e-mail set to that Exchange address gets type "EX" and this entry id.
        public static string AddExchangeAddress(string profileName, string exchangeAddress, string smtpAddress)
        {
            MemProfile profile = GetProfile(profileName);
            MemAddressEntry entry = new MemAddressEntry(MemIds.NewEntryId(), exchangeAddress, smtpAddress);
            profile.AddressEntries.Add(entry);
            return entry.EntryID;
        }

        // The profile owner's SMTP address: new appointments get it as sender and organizer.
        public static void SetOwnerAddress(string profileName, string smtpAddress)
        {
            GetProfile(profileName).OwnerAddress = smtpAddress;
        }

        internal static MemProfile FindProfile(string profileName)
        {
            return m_profiles.FirstOrDefault(p => string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));
        }

        private static MemProfile GetProfile(string profileName)
        {
            MemProfile profile = FindProfile(profileName);
            if (profile == null)
            {
                throw new ArgumentException(string.Format("Profile '{0}' does not exist.", profileName));
            }
            return profile;
        }
    }

    internal static class MemIds
    {
        public static string NewEntryId()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal class MemProfile
    {
        public MemProfile(string name)
        {
            Name = name;
            Stores = new List<MemStore>();
            Categories = new List<MemCategory>();
            AddressEntries = new List<MemAddressEntry>();
        }

        public string Name { get; private set; }
        public string OwnerAddress { get; set; }
        public List<MemStore> Stores { get; private set; }
        public List<MemCategory> Categories { get; private set; }
        public List<MemAddressEntry> AddressEntries { get; private set; }

        public MemStore FindStore(string storeId)
        {
            return Stores.FirstOrDefault(s => MemIds.Same(s.EntryID, storeId));
        }

        public MemItem FindItem(string entryId, string storeId)
        {
            IEnumerable<MemStore> stores = string.IsNullOrEmpty(storeId) ? Stores : Stores.Where(s => MemIds.Same(s.EntryID, storeId));
            foreach (MemStore store in stores)
            {
                foreach (MemFolder folder in store.Folders)
                {
                    MemItem item = folder.SavedItems.FirstOrDefault(i => MemIds.Same(i.EntryID, entryId));
                    if (item != null)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        public MemAddressEntry FindExchangeAddress(string address)
        {
            return AddressEntries.FirstOrDefault(e => string.Equals(e.Address, address, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal class MemAccount : RDOAccount
    {
        public MemAccount(rdoAccountType type)
        {
            AccountType = type;
        }

        public rdoAccountType AccountType { get; private set; }
    }

    internal class MemAddressEntry : RDOAddressEntry
    {
        public MemAddressEntry(string entryId, string address, string smtpAddress)
        {
            EntryID = entryId;
            Address = address;
            SMTPAddress = smtpAddress;
        }

        public string EntryID { get; private set; }
        public string Address { get; private set; }
        public string SMTPAddress { get; private set; }
    }

    internal class MemStore : RDOStore
    {
        public MemStore(MemProfile profile, RDOAccount account)
        {
            Profile = profile;
            StoreAccount = account;
            EntryID = MemIds.NewEntryId();
            Folders = new List<MemFolder>();
        }

        public MemProfile Profile { get; private set; }
        public List<MemFolder> Folders { get; private set; }
        public string EntryID { get; private set; }
        public RDOAccount StoreAccount { get; private set; }

        public RDOFolder GetFolderFromID(string entryIDFolder, object flags = null)
        {
            // An unknown folder id gives null in this stub, unlike Redemption, which raises an
            // error.
            return Folders.FirstOrDefault(f => MemIds.Same(f.EntryID, entryIDFolder));
        }
    }

    internal class MemFolder : RDOFolder, RDOItems, _IMAPITable
    {
        public MemFolder(MemStore store, string name)
        {
            Store = store;
            Name = name;
            EntryID = MemIds.NewEntryId();
            SavedItems = new List<MemItem>();
        }

        public MemStore Store { get; private set; }
        // Items are listed once saved.
        public List<MemItem> SavedItems { get; private set; }
        public string EntryID { get; private set; }
        public string Name { get; private set; }

        public string StoreID
        {
            get { return Store.EntryID; }
        }

        public RDOItems Items
        {
            get { return this; }
        }

        public _IMAPITable MAPITable
        {
            get { return this; }
        }

        public IEnumerator GetEnumerator()
        {
            return SavedItems.ToList().GetEnumerator();
        }

        public RDOMail Add(object type = null)
        {
            // A message class string, such as "IPM.Contact", which Redemption's Items.Add accepts,
            // makes Convert.ToInt32 throw FormatException here. Item types other than contact,
            // appointment, mail and post throw NotSupportedException, where Redemption also
            // creates tasks, notes and other types.
            rdoItemType itemType = type == null ? rdoItemType.olMailItem : (rdoItemType)Convert.ToInt32(type);
            switch (itemType)
            {
                case rdoItemType.olContactItem:
                    return new MemContactItem(this);
                case rdoItemType.olAppointmentItem:
                    return new MemAppointmentItem(this);
                case rdoItemType.olMailItem:
                case rdoItemType.olPostItem:
                    return new MemMailItem(this);
                default:
                    throw new NotSupportedException(string.Format("Item type {0} is not supported.", type));
            }
        }

        public object ExecSQL(string sql)
        {
            return MemSqlQuery.Parse(sql).Run(SavedItems);
        }
    }
}
