// Stand-in for the CRM server's database: the one in-memory store behind ServerProvider.Server,
// Shared.* and CommonLib (see README). ServerProvider.Reset() replaces it.
namespace PELDEBEX.Client.Access.Proxy
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.Library.CommonLibrary;
    using PELDEBEX.ServerCluster.Calendar;
    using PELDEBEX.ServerCluster.Client;
    using PELDEBEX.ServerCluster.Common;
    using PELDEBEX.ServerCluster.Email;
    using PELDEBEX.ServerCluster.Entity;

    // A stored item: deletes are soft, LastModified is what the item's sync header reports.
    internal class Record<T>
    {
        public T Item;
        public bool Deleted;
        public DateTime LastModified;
    }

    // Bodies holds the MHT bytes of the item and of each exception item, in CalendarParts order.
    internal class CalendarRecord : Record<CalendarLong>
    {
        public List<byte[]> Bodies = new List<byte[]>();
    }

    internal class EmailRecord : Record<EmailItem>
    {
        public Guid UserId;
        public EmailDirection Direction;
        public string OutlookEntryId;
        public string OutlookFolderId;
        public string OutlookStoreId;
        public string MessageId;
        public byte[] Eml;
        // Uploaded, and no header has been saved for it yet.
        public bool AwaitingHeader;
    }

    internal class ServerStore
    {
        private DateTime m_lastStamp = DateTime.MinValue;

        public ServerStore()
        {
            Category root = new Category() { Id = Guid.NewGuid(), Name = "Categories", ModifiedOn = Now() };
            RootCategoryId = root.Id;
            Categories[root.Id] = new Record<CategoryLong>() { Item = new CategoryLong() { Category = root }, LastModified = root.ModifiedOn };
        }

        public readonly Guid RootCategoryId;
        public readonly Dictionary<Guid, Record<CategoryLong>> Categories = new Dictionary<Guid, Record<CategoryLong>>();
        public readonly Dictionary<Guid, Record<ContactLong>> Contacts = new Dictionary<Guid, Record<ContactLong>>();
        public readonly Dictionary<Guid, CompanyLong> Companies = new Dictionary<Guid, CompanyLong>();
        public readonly List<EntityRelationItem> Relations = new List<EntityRelationItem>();
        public readonly Dictionary<Guid, CalendarRecord> Calendars = new Dictionary<Guid, CalendarRecord>();
        public readonly Dictionary<Guid, CalendarCategory> Labels = new Dictionary<Guid, CalendarCategory>();
        public readonly Dictionary<Guid, EmailRecord> Emails = new Dictionary<Guid, EmailRecord>();
        // The Inbox and Sent lists of the e-mails.
        public readonly List<ItemNew> ItemNews = new List<ItemNew>();

        public readonly HeaderTable<CategoryHeaderLong> CategoryHeaders = new HeaderTable<CategoryHeaderLong>();
        public readonly HeaderTable<ContactHeaderLong> ContactHeaders = new HeaderTable<ContactHeaderLong>();
        public readonly HeaderTable<CalendarHeaderLong> CalendarHeaders = new HeaderTable<CalendarHeaderLong>();
        public readonly HeaderTable<EmailHeaderLong> EmailHeaders = new HeaderTable<EmailHeaderLong>();

        // Server clock: UTC, each stamp later than the one before.
        public DateTime Now()
        {
            DateTime now = DateTime.UtcNow;
            if (now <= m_lastStamp)
            {
                now = m_lastStamp.AddTicks(1);
            }
            m_lastStamp = now;
            return now;
        }

        public static Guid LoginUserId
        {
            get { return global::PELDEBEX.Client.Global.Global.LoginUserId; }
        }

        public static string LoginUserName
        {
            get { return global::PELDEBEX.Client.Global.Global.LoginUserName; }
        }

        public static string TempDir()
        {
            string dir = global::PELDEBEX.Client.Global.Global.TempPath;
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.GetTempPath();
            }
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string WriteTempFile(byte[] bytes, string extension)
        {
            string path = Path.Combine(TempDir(), Guid.NewGuid().ToString() + extension);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public static bool SameText(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    // The stored sync headers of one kind, keyed by the item's Id. Callers get copies.
    internal class HeaderTable<TH> where TH : SyncHeaderLong, new()
    {
        private readonly Dictionary<Guid, TH> m_headers = new Dictionary<Guid, TH>();

        public IEnumerable<TH> All
        {
            get { return m_headers.Values; }
        }

        // A copy of the stored header; when there is none, a new unlinked one if create, else null.
        public TH Get(Guid id, bool create)
        {
            TH stored;
            if (m_headers.TryGetValue(id, out stored))
            {
                return Copy.Deep(stored);
            }
            if (!create)
            {
                return null;
            }
            return new TH() { Id = id, OutlookEntryId = string.Empty, OutlookStoreId = string.Empty, OutlookFolderId = string.Empty };
        }

        public void Save(TH header)
        {
            m_headers[header.Id] = Copy.Deep(header);
        }

        // By Id when it is set, otherwise every header with that Outlook entry id.
        public void Delete(SyncHeaderLong header)
        {
            if (header.Id != Guid.Empty)
            {
                m_headers.Remove(header.Id);
                return;
            }
            foreach (TH stored in m_headers.Values.Where(h => h.OutlookEntryId == header.OutlookEntryId).ToList())
            {
                m_headers.Remove(stored.Id);
            }
        }
    }

    internal static class Copy
    {
        // Deep copy of a data object graph (fields copied one by one; value types used here hold no references).
        public static T Deep<T>(T value)
        {
            return (T)DeepObject(value);
        }

        private static object DeepObject(object value)
        {
            if (value == null || value is string || value.GetType().IsValueType)
            {
                return value;
            }
            Array array = value as Array;
            if (array != null)
            {
                Array arrayCopy = (Array)array.Clone();
                for (int i = 0; i < arrayCopy.Length; i++)
                {
                    arrayCopy.SetValue(DeepObject(array.GetValue(i)), i);
                }
                return arrayCopy;
            }
            object copy = RuntimeHelpers.GetUninitializedObject(value.GetType());
            for (Type type = value.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, DeepObject(field.GetValue(value)));
                }
            }
            return copy;
        }
    }
}
