// Stand-in for the Redemption RDO library: the RDO session over the in-memory mailbox, and the
// profile's categories (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Redemption
{
    /// <summary>
    /// Lets the sync code log on to a profile held in the in-memory RDOMailbox and reach its
    /// stores, items, address entries and categories, looking the profile up by name on every call
    /// through GetProfile. Redemption surfaces failures as COM exceptions, but this stub throws
    /// InvalidOperationException when the session is not logged on or when a profile, store or
    /// address entry is missing.
    /// </summary>
    internal class MemSession : RDOSession, RDOStores
    {
        // The session keeps the profile name and looks the profile up on each call, so a session
        // that outlives RDOMailbox.Reset() sees the profile seeded again under the same name.
        private string m_profileName;

        public RDOProfiles Profiles
        {
            get { return new MemProfileNames(RDOMailbox.Profiles.Select(p => p.Name).ToList()); }
        }

        public RDOStores Stores
        {
            get
            {
                GetProfile();
                return this;
            }
        }

        public RDOCategories Categories
        {
            get { return new MemCategories(GetProfile()); }
        }

        public bool LoggedOn
        {
            get { return m_profileName != null; }
        }

        /// <summary>
        /// Only the profile name is used here. The password, dialog, new-session, window-handle and
        /// no-mailbox arguments are ignored, whereas Redemption acts on them when logging on.
        /// </summary>
        public void Logon(object profileName = null, object password = null, object showDialog = null, object newSession = null, object parentWindowHandle = null, object noMailbox = null)
        {
            string name = profileName as string;
            MemProfile profile = RDOMailbox.FindProfile(name);
            if (profile == null)
            {
                throw new InvalidOperationException(string.Format("MAPI_E_NOT_FOUND: profile '{0}' does not exist.", name));
            }
            m_profileName = profile.Name;
        }

        public void Logoff()
        {
            m_profileName = null;
        }

        public RDOMail GetMessageFromID(string entryIDMessage, object entryIDStore = null, object flags = null)
        {
            return (RDOMail)GetProfile().FindItem(entryIDMessage, entryIDStore as string);
        }

        public RDOAddressEntry GetAddressEntryFromID(string entryID, object flags = null)
        {
            MemAddressEntry entry = GetProfile().AddressEntries.FirstOrDefault(e => MemIds.Same(e.EntryID, entryID));
            if (entry == null)
            {
                throw new InvalidOperationException(string.Format("MAPI_E_NOT_FOUND: address entry '{0}' does not exist.", entryID));
            }
            return entry;
        }

        public RDOStore GetStoreFromID(string entryIDStore, object flags = null)
        {
            MemStore store = GetProfile().FindStore(entryIDStore);
            if (store == null)
            {
                throw new InvalidOperationException(string.Format("MAPI_E_NOT_FOUND: store '{0}' does not exist.", entryIDStore));
            }
            return store;
        }

        public RDOStore UnwrapStore(RDOStore store)
        {
            return store;
        }

        private MemProfile GetProfile()
        {
            if (m_profileName == null)
            {
                throw new InvalidOperationException("The RDO session is not logged on.");
            }
            MemProfile profile = RDOMailbox.FindProfile(m_profileName);
            if (profile == null)
            {
                throw new InvalidOperationException(string.Format("Profile '{0}' no longer exists.", m_profileName));
            }
            return profile;
        }
    }

    internal class MemProfileNames : RDOProfiles
    {
        private readonly List<string> m_names;

        public MemProfileNames(List<string> names)
        {
            m_names = names;
        }

        public IEnumerator GetEnumerator()
        {
            return m_names.GetEnumerator();
        }
    }

    internal class MemCategories : RDOCategories
    {
        private readonly MemProfile m_profile;

        public MemCategories(MemProfile profile)
        {
            m_profile = profile;
        }

        public IEnumerator GetEnumerator()
        {
            return m_profile.Categories.ToList().GetEnumerator();
        }

        // Category names are unique in a profile (case-insensitive), as in Outlook's master list.
        public RDOCategory Add(string name, rdoCategoryColor color = rdoCategoryColor.olCategoryColorNone, object shortcutKey = null)
        {
            MemCategory.CheckNameFree(m_profile, name, null);
            MemCategory category = new MemCategory(m_profile, name, color);
            m_profile.Categories.Add(category);
            return category;
        }
    }

    internal class MemCategory : RDOCategory
    {
        private readonly MemProfile m_profile;
        private string m_name;

        public MemCategory(MemProfile profile, string name, rdoCategoryColor color)
        {
            m_profile = profile;
            m_name = name;
            Color = color;
            CategoryID = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            LastTimeUsed = DateTime.Now;
        }

        public string CategoryID { get; private set; }
        public rdoCategoryColor Color { get; set; }
        public DateTime LastTimeUsed { get; set; }

        public string Name
        {
            get { return m_name; }
            set
            {
                CheckNameFree(m_profile, value, this);
                m_name = value;
                LastTimeUsed = DateTime.Now;
            }
        }

        public void Delete()
        {
            m_profile.Categories.Remove(this);
        }

        public static void CheckNameFree(MemProfile profile, string name, MemCategory self)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A category needs a name.");
            }
            if (profile.Categories.Any(c => c != self && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(string.Format("A category named '{0}' already exists.", name));
            }
        }
    }
}
