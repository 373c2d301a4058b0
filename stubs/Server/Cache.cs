// Stand-in for the CRM client's cache (PELDEBEX.Client.Access.Cache.Shared) and the matching server
// services for categories, contacts, companies and entity relations, over the in-memory store (see README).
namespace PELDEBEX.Client.Access.Cache
{
    internal static class NamespaceMarker
    {
    }
}

namespace PELDEBEX.Client.Access.Cache.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PELDEBEX.Client.Access.Proxy;
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.ServerCluster.Client;
    using PELDEBEX.ServerCluster.Common;
    using PELDEBEX.ServerCluster.Entity;
    using PELDEBEX.ServerCluster.Property;

    public class CategoryDB
    {
        private static ServerStore S
        {
            get { return ServerProvider.Store; }
        }

        public CategoryItem GetCategoryRoot()
        {
            return CategoryFromCategoryId(S.RootCategoryId);
        }

        // The non-deleted category with that name under the parent, else Guid.Empty.
        public Guid GetCategoryId(string name, Guid parentId)
        {
            Record<CategoryLong> found = S.Categories.Values.FirstOrDefault(r => !r.Deleted && r.Item.Category.ParentId == parentId && ServerStore.SameText(r.Item.Category.Name, name));
            return found == null ? Guid.Empty : found.Item.Category.Id;
        }

        public CategoryItem CategoryFromCategoryId(Guid id)
        {
            Record<CategoryLong> record;
            if (!S.Categories.TryGetValue(id, out record))
            {
                return null;
            }
            Category category = record.Item.Category;
            return new CategoryItem() { CategoryId = category.Id, ParentId = category.ParentId, CategoryName = category.Name };
        }

        public Guid Insert(object source, CategoryLong categoryLong)
        {
            CategoryLong stored = Copy.Deep(categoryLong);
            stored.Category.Id = Guid.NewGuid();
            Record<CategoryLong> record = new Record<CategoryLong>() { Item = stored };
            S.Categories[stored.Category.Id] = record;
            Touch(record);
            return stored.Category.Id;
        }

        public CategoryLong Read(Guid id)
        {
            Record<CategoryLong> record;
            return S.Categories.TryGetValue(id, out record) ? Copy.Deep(record.Item) : null;
        }

        public void Update(object source, CategoryLong categoryLong)
        {
            Record<CategoryLong> record = S.Categories[categoryLong.Category.Id];
            record.Item = Copy.Deep(categoryLong);
            Touch(record);
        }

        public void Delete(object sender, Guid id)
        {
            Record<CategoryLong> record = S.Categories[id];
            if (!record.Deleted)
            {
                record.Deleted = true;
                Touch(record);
            }
        }

        // The non-deleted direct children.
        public IList<Category> CategoriesFromParentId(Guid parentId)
        {
            return S.Categories.Values.Where(r => !r.Deleted && r.Item.Category.ParentId == parentId).Select(r => Copy.Deep(r.Item.Category)).ToList();
        }

        // One header per direct child of the root (all owners), for the given user.
        public IList<CategoryHeaderLong> LoadAllCategoryHeaders(Guid userId)
        {
            List<CategoryHeaderLong> headers = new List<CategoryHeaderLong>();
            foreach (Record<CategoryLong> record in S.Categories.Values.Where(r => r.Item.Category.ParentId == S.RootCategoryId && r.Item.Category.Id != S.RootCategoryId))
            {
                CategoryHeaderLong header = View(record.Item.Category.Id, true);
                if (header != null)
                {
                    header.UserId = userId;
                    headers.Add(header);
                }
            }
            return headers;
        }

        public CategoryHeaderLong LoadCategoryHeader(Guid categoryId)
        {
            return View(categoryId, false);
        }

        public void SaveOrUpdateCategoryHeaders(CategoryHeaderLong header)
        {
            S.CategoryHeaders.Save(header);
        }

        public void DeleteCategoryHeaders(CategoryHeaderLong header)
        {
            S.CategoryHeaders.Delete(header);
        }

        private static void Touch(Record<CategoryLong> record)
        {
            Category category = record.Item.Category;
            if (category.ParentId == Guid.Empty && category.Id != S.RootCategoryId)
            {
                category.ParentId = S.RootCategoryId;
            }
            category.ModifiedOn = S.Now();
            record.LastModified = category.ModifiedOn;
        }

        // The stored header with the item's state; never-synced items get an unlinked one when
        // listing (deleted ones without a header are left out). Categories have no keys.
        private static CategoryHeaderLong View(Guid id, bool listing)
        {
            Record<CategoryLong> record;
            S.Categories.TryGetValue(id, out record);
            bool listed = listing && record != null && !record.Deleted;
            CategoryHeaderLong header = S.CategoryHeaders.Get(id, listed);
            if (header != null && record != null)
            {
                header.LastModified = record.LastModified;
                header.IsDeleted = record.Deleted;
                header.Keys = new List<string>();
                if (header.UserId == Guid.Empty)
                {
                    header.UserId = ServerStore.LoginUserId;
                }
            }
            return header;
        }
    }

    public class ContactDB
    {
        private static ServerStore S
        {
            get { return ServerProvider.Store; }
        }

        public Guid Insert(object sender, ContactLong contactLong)
        {
            ContactLong stored = Copy.Deep(contactLong);
            stored.Contact.Id = Guid.NewGuid();
            Record<ContactLong> record = new Record<ContactLong>() { Item = stored };
            S.Contacts[stored.Contact.Id] = record;
            Touch(record);
            return stored.Contact.Id;
        }

        public ContactLong Read(Guid id)
        {
            Record<ContactLong> record;
            return S.Contacts.TryGetValue(id, out record) ? Copy.Deep(record.Item) : null;
        }

        public void Update(object sender, ContactLong contactLong)
        {
            Record<ContactLong> record = S.Contacts[contactLong.Contact.Id];
            record.Item = Copy.Deep(contactLong);
            Touch(record);
        }

        public void Delete(object sender, Guid id)
        {
            Record<ContactLong> record = S.Contacts[id];
            if (!record.Deleted)
            {
                record.Deleted = true;
                Touch(record);
            }
        }

        public IList<ContactHeaderLong> LoadAllContactHeaders()
        {
            return S.Contacts.Keys.Select(id => View(id, true)).Where(h => h != null).ToList();
        }

        public ContactHeaderLong LoadContactHeader(Guid contactId)
        {
            return View(contactId, false);
        }

        public void SaveOrUpdateContactHeaders(ContactHeaderLong header)
        {
            S.ContactHeaders.Save(header);
        }

        public void DeleteContactHeaders(ContactHeaderLong header)
        {
            S.ContactHeaders.Delete(header);
        }

        private static void Touch(Record<ContactLong> record)
        {
            ContactLong item = record.Item;
            item.EmailAddresses = item.EmailAddresses ?? new EmailAddress[0];
            item.PhoneNumbers = item.PhoneNumbers ?? new PhoneNumber[0];
            item.PostAddresses = item.PostAddresses ?? new PostAddress[0];
            item.BusinessCards = item.BusinessCards ?? new BusinessCardLong[0];
            item.Contact.LastModifiedDate = S.Now();
            record.LastModified = item.Contact.LastModifiedDate;
        }

        private static ContactHeaderLong View(Guid id, bool listing)
        {
            Record<ContactLong> record;
            S.Contacts.TryGetValue(id, out record);
            ContactHeaderLong header = S.ContactHeaders.Get(id, listing && record != null && !record.Deleted);
            if (header != null && record != null)
            {
                header.LastModified = record.LastModified;
                header.IsDeleted = record.Deleted;
                header.Keys = Keys(record.Item);
                if (header.UserId == Guid.Empty)
                {
                    header.UserId = ServerStore.LoginUserId;
                }
            }
            return header;
        }

        // As OutlookContactHeader builds them: "First|Last|Middle" and each address lower-cased.
        private static IList<string> Keys(ContactLong item)
        {
            List<string> keys = new List<string>();
            Contact contact = item.Contact;
            if (!string.IsNullOrEmpty(contact.FirstName) || !string.IsNullOrEmpty(contact.MiddleName) || !string.IsNullOrEmpty(contact.LastName))
            {
                keys.Add(string.Format("{0}|{1}|{2}", Part(contact.FirstName), Part(contact.LastName), Part(contact.MiddleName)));
            }
            foreach (EmailAddress address in item.EmailAddresses)
            {
                if (address != null && !string.IsNullOrEmpty(address.Address))
                {
                    keys.Add(address.Address.ToLower().Trim());
                }
            }
            return keys;
        }

        private static string Part(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value.Trim();
        }
    }

    public class CompanyDB
    {
        private static ServerStore S
        {
            get { return ServerProvider.Store; }
        }

        public IList<Guid> GetCompaniesFromName(string name)
        {
            return S.Companies.Values.Where(c => ServerStore.SameText(c.Company.CompanyName, name)).Select(c => c.Company.Id).ToList();
        }

        public Guid Insert(object sender, CompanyLong companyLong)
        {
            CompanyLong stored = Copy.Deep(companyLong);
            stored.Company.Id = Guid.NewGuid();
            S.Companies[stored.Company.Id] = Filled(stored);
            return stored.Company.Id;
        }

        public CompanyLong Read(Guid id)
        {
            CompanyLong stored;
            return S.Companies.TryGetValue(id, out stored) ? Copy.Deep(stored) : null;
        }

        public void Update(object sender, CompanyLong companyLong)
        {
            if (!S.Companies.ContainsKey(companyLong.Company.Id))
            {
                throw new KeyNotFoundException("No company " + companyLong.Company.Id);
            }
            S.Companies[companyLong.Company.Id] = Filled(Copy.Deep(companyLong));
        }

        private static CompanyLong Filled(CompanyLong item)
        {
            item.BusinessEntities = item.BusinessEntities ?? new EntityBase[0];
            item.PhoneNumbers = item.PhoneNumbers ?? new PhoneNumber[0];
            item.PostAddresses = item.PostAddresses ?? new PostAddress[0];
            return item;
        }
    }

    public class EntityRelationDB
    {
        private static ServerStore S
        {
            get { return ServerProvider.Store; }
        }

        public bool Contains(EntityRelationItem relation)
        {
            return S.Relations.Any(r => r.LeftType == relation.LeftType && r.LeftId == relation.LeftId && r.RightType == relation.RightType && r.RightId == relation.RightId && r.RelationType == relation.RelationType);
        }

        public void Insert(object source, EntityRelationItem relation)
        {
            EntityRelationItem stored = Copy.Deep(relation);
            stored.Timestamp = S.Now();
            S.Relations.Add(stored);
        }

        // The relations between the entity and entities of the other type, as stored.
        public IList<EntityRelationItem> ListAllRelations(EntityType type, Guid id, EntityType otherType, EntityRelationType relationType)
        {
            return Between(type, id, otherType, relationType).Select(r => Copy.Deep(r)).ToList();
        }

        // The ids of the related entities of the other type.
        public Guid[] ListAllIds(EntityType type, Guid id, EntityType otherType, EntityRelationType relationType)
        {
            return Between(type, id, otherType, relationType).Select(r => r.RightType == type && r.RightId == id ? r.LeftId : r.RightId).Distinct().ToArray();
        }

        private static IEnumerable<EntityRelationItem> Between(EntityType type, Guid id, EntityType otherType, EntityRelationType relationType)
        {
            return S.Relations.Where(r => r.RelationType == relationType &&
                ((r.RightType == type && r.RightId == id && r.LeftType == otherType) || (r.LeftType == type && r.LeftId == id && r.RightType == otherType)));
        }
    }

    public class CommonDB
    {
        private static ServerStore S
        {
            get { return ServerProvider.Store; }
        }

        // The non-deleted categories with that name.
        public IList<EntityItem> GetEntityItemsFromName(EntityType entityType, string name, bool exactMatch)
        {
            List<EntityItem> items = new List<EntityItem>();
            if (entityType == EntityType.Category || entityType == EntityType.Category_Deprecated)
            {
                foreach (Record<CategoryLong> record in S.Categories.Values.Where(r => !r.Deleted && r.Item.Category.Id != S.RootCategoryId && ServerStore.SameText(r.Item.Category.Name, name)))
                {
                    items.Add(new EntityItem() { Id = record.Item.Category.Id, Name = record.Item.Category.Name, EntityType = entityType });
                }
            }
            return items;
        }

        // The login user for its own address, else the first non-deleted contact with that address, else null.
        public static EntityBase GetEntityFromEmailAddress(Guid userId, string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }
            if (ServerStore.SameText(email, ServerStore.LoginUserName))
            {
                return new EntityBase(EntityType.User, ServerStore.LoginUserId);
            }
            Record<ContactLong> found = S.Contacts.Values.FirstOrDefault(r => !r.Deleted && r.Item.EmailAddresses.Any(a => a != null && ServerStore.SameText(a.Address, email)));
            return found == null ? null : new EntityBase(EntityType.Contact, found.Item.Contact.Id);
        }
    }

    public static class UserDB
    {
        public static EmailAddressItem[] CurrentUserAddressList()
        {
            string address = ServerStore.LoginUserName;
            return string.IsNullOrEmpty(address) ? new EmailAddressItem[0] : new[] { new EmailAddressItem() { Address = address } };
        }
    }
}
