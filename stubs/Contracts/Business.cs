// Stand-in for the client framework's business item types (PELDEBEX.Client.Framework.Business) used with the client cache.
namespace PELDEBEX.Client.Framework.Business
{
    using System;
    using PELDEBEX.ServerCluster.Common;

    public class CategoryItem
    {
        public Guid CategoryId { get; set; }
        public Guid ParentId { get; set; }
        public string CategoryName { get; set; }
    }

    public class EntityRelationItem
    {
        public EntityRelationItem(EntityType leftType, Guid leftId, EntityType rightType, Guid rightId, EntityRelationType relationType)
        {
            LeftType = leftType;
            LeftId = leftId;
            RightType = rightType;
            RightId = rightId;
            RelationType = relationType;
        }

        public EntityType LeftType { get; set; }
        public Guid LeftId { get; set; }
        public EntityType RightType { get; set; }
        public Guid RightId { get; set; }
        public EntityRelationType RelationType { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class EmailAddressItem
    {
        public string Address { get; set; }
    }

    // An entity found by name (GetEntityItemsFromName).
    public class EntityItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public EntityType EntityType { get; set; }
    }
}
