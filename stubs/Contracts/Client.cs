// Stand-in for the CRM server's client-side contracts (PELDEBEX.ServerCluster.Client): long forms and sync headers.
namespace PELDEBEX.ServerCluster.Client
{
    using System;
    using PELDEBEX.ServerCluster.Common;
    using PELDEBEX.ServerCluster.Entity;
    using PELDEBEX.ServerCluster.Property;

    public class ContactLong
    {
        public Contact Contact { get; set; }
        public EntityBase OwnerEntity { get; set; }
        public EmailAddress[] EmailAddresses { get; set; } = Array.Empty<EmailAddress>();
        public PhoneNumber[] PhoneNumbers { get; set; } = Array.Empty<PhoneNumber>();
        public PostAddress[] PostAddresses { get; set; } = Array.Empty<PostAddress>();
        public BusinessCardLong[] BusinessCards { get; set; } = Array.Empty<BusinessCardLong>();
    }

    public class CompanyLong
    {
        public Company Company { get; set; }
        public EntityBase OwnerEntity { get; set; }
        public EntityBase[] BusinessEntities { get; set; } = Array.Empty<EntityBase>();
        public PhoneNumber[] PhoneNumbers { get; set; } = Array.Empty<PhoneNumber>();
        public PostAddress[] PostAddresses { get; set; } = Array.Empty<PostAddress>();
    }

    public class CategoryLong
    {
        public Category Category { get; set; }
        public EntityBase OwnerEntity { get; set; }
    }

    public class BusinessCardLong
    {
    }

    public class CategoryHeaderLong : SyncHeaderLong
    {
    }

    public class ContactHeaderLong : SyncHeaderLong
    {
    }
}
