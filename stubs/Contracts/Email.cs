// Stand-in for the CRM server's e-mail contracts (PELDEBEX.ServerCluster.Email) and its capture-account settings (.Email.Capture).
namespace PELDEBEX.ServerCluster.Email
{
    using System;
    using PELDEBEX.ServerCluster.Common;

    public class EmailLong
    {
        public EmailItem Email { get; set; }
    }

    public class EmailItem
    {
        public Guid Id { get; set; }
        public string Subject { get; set; }
        public Guid BinaryFileId { get; set; }
    }

    public class EmailHeaderLong : SyncHeaderLong
    {
        public string MessageId { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.Email.Capture
{
    using System.Collections.Generic;
    using PELDEBEX.ServerCluster.Sync;

    public enum AccountType
    {
        OUTLOOK,
        LOTUS
    }

    public enum FolderType
    {
        CONTACT,
        CALENDAR,
        Incoming,
        Outgoing
    }

    public class Folder
    {
        public string EntryId { get; set; }
        public string StoreId { get; set; }
        public string Path { get; set; }
        public FolderType Type { get; set; }
        public bool IsDefault { get; set; }
    }

    // One mail account of the user; Interval is in minutes.
    public class Account
    {
        public bool Enabled { get; set; }
        public int Interval { get; set; }
        public string Profile { get; set; }
        public AccountType Type { get; set; }
        public SyncConfig CategorySyncConfig { get; set; } = new SyncConfig();
        public SyncConfig ContactSyncConfig { get; set; } = new SyncConfig();
        public SyncConfig CalendarSyncConfig { get; set; } = new SyncConfig();
        public SyncConfig EmailSyncConfig { get; set; } = new SyncConfig();
        public IList<Folder> ContactSyncFolders { get; set; } = new List<Folder>();
        public IList<Folder> CalendarSyncFolders { get; set; } = new List<Folder>();
        public IList<Folder> EmailSyncFolders { get; set; } = new List<Folder>();
        public PELDEBEX.Library.Common.CategoryColor CategoryColor { get; set; }
    }

    public class UserAccount : List<Account>
    {
    }
}
