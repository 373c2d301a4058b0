// Stand-in for the CRM server's common data contracts (PELDEBEX.ServerCluster.Common): constants, base types and enums.
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Common
{
    public static class Constants
    {
        public static readonly DateTime SqlMinimumDateTime = new DateTime(1753, 1, 1);

        public static class OutlookConstants
        {
            public const string proparam_emailitem_InternetMessageId = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
        }
    }

    public abstract class ObjectBase<T>
    {
        public Guid Id { get; set; }
    }

    public enum SyncSourceType
    {
        None,
        Outlook
    }

    public enum ItemType
    {
        Email,
        Calendar
    }

    public enum ItemDirection
    {
        Inbox,
        Sent,
        Outgoing
    }

    public enum EntityType
    {
        User,
        Company,
        Contact,
        Category,
        Category_Deprecated
    }

    public enum EntityRelationType
    {
        Primary
    }

    public enum BinaryFileUploadType
    {
        Calendar
    }

    public class EntityBase
    {
        public EntityBase(EntityType type, Guid id)
        {
            EntityType = type;
            Id = id;
        }

        public EntityType EntityType { get; }
        public Guid Id { get; }
    }

    // Links an entity (left) to an item (right).
    public class ItemRelation
    {
        public ItemRelation(EntityType leftType, Guid leftId, ItemType rightType, Guid rightId)
        {
            LeftType = leftType;
            LeftId = leftId;
            RightType = rightType;
            RightId = rightId;
        }

        public EntityType LeftType { get; set; }
        public Guid LeftId { get; set; }
        public ItemType RightType { get; set; }
        public Guid RightId { get; set; }
    }

    public class ItemNew
    {
        public ItemNew(Guid userId, ItemType itemType, Guid itemId, ItemDirection direction, bool isNew, bool isNotified)
        {
            UserId = userId;
            ItemType = itemType;
            ItemId = itemId;
            Direction = direction;
            IsNew = isNew;
            IsNotified = isNotified;
        }

        public Guid UserId { get; set; }
        public ItemType ItemType { get; set; }
        public Guid ItemId { get; set; }
        public ItemDirection Direction { get; set; }
        public bool IsNew { get; set; }
        public bool IsNotified { get; set; }
    }

    public class FileUploadArgs
    {
        public FileUploadArgs(EntityBase owner, BinaryFileUploadType uploadType, string filePath)
        {
            Owner = owner;
            UploadType = uploadType;
            FilePath = filePath;
        }

        public EntityBase Owner { get; set; }
        public BinaryFileUploadType UploadType { get; set; }
        public string FilePath { get; set; }
    }

    // Base of the server's sync headers (one per server item and kind); Id is the server item's Id.
    public class SyncHeaderLong
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string OutlookEntryId { get; set; }
        public string OutlookStoreId { get; set; }
        public string OutlookFolderId { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime LastSync { get; set; }
        public DateTime LastSyncExternal { get; set; }
        public bool IsDeleted { get; set; }
        public SyncSourceType Type { get; set; }
        public IList<string> Keys { get; set; } = new List<string>();
    }
}
