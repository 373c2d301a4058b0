// Stand-in for the CRM server's entity contracts (PELDEBEX.ServerCluster.Entity): contact, category, company.
namespace PELDEBEX.ServerCluster.Entity
{
    using System;
    using System.Linq;
    using PELDEBEX.ServerCluster.Common;

    public class Contact : ObjectBase<Contact>
    {
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string JobTitle { get; set; }
        public string Prefix { get; set; }
        public string Homepage { get; set; }
        public string Comment { get; set; }
        public Guid OwnerId { get; set; }
        public DateTime LastModifiedDate { get; set; }

        // Display name: "First Middle Last", empty parts left out.
        public override string ToString()
        {
            var parts = new[] { FirstName, MiddleName, LastName }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim());
            return string.Join(" ", parts);
        }
    }

    public class Category : ObjectBase<Category>
    {
        public Guid ParentId { get; set; }
        public string Name { get; set; }
        public Guid OwnerId { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class Company : ObjectBase<Company>
    {
        public Guid OwnerId { get; set; }
        public string CompanyName { get; set; }
        public string Homepage { get; set; }
        public string Comment { get; set; }
    }
}
