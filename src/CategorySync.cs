/*
 * Keeps the Outlook category list of the shared Redemption session in step with the server's
 * category tree for the logged-in user. Each override reads, adds, updates or deletes a category
 * on one side, or the per-user header that links a server category Id to an Outlook CategoryID.
 * That header also holds two sync times: LastSync for the server side and LastSyncExternal for the
 * Outlook side. OutlookObj.RdoSession must already be logged on, and LoadConfig sets the colour
 * that new Outlook categories receive. Failures are logged and rethrown as ApplicationException,
 * and server-side deletes are limited to childless categories the user owns.
 */
using System.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;

using PELDEBEX.Library.Common;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Sync;
using PELDEBEX.ServerCluster.Sync.Outlook;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Entity;
using PELDEBEX.Client.Outlook.Sync;

using Redemption;

using log4net;

namespace PELDEBEX.Client.Outlook.Sync
{
    class CategorySync : OutlookSync<OutlookCategoryHeader, CategoryHeaderLong, OutlookCategoryItem, CategorySyncItem>
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Colour given to every category this class adds to Outlook; it is set by LoadConfig and
        /// holds the enum's default value until then.
        /// </summary>
        rdoCategoryColor CategoryColor;

        protected override string GetSrcName()
        {
            return "Outlook";
        }

        protected override string GetDestName()
        {
            return "InfoFlo";
        }

        protected override string GetEntityName()
        {
            return "category";
        }

        protected override string GetEntityNamePlural()
        {
            return "categories";
        }

        /// <summary>
        /// Should run before any category is added to Outlook, since it sets both SyncConfig and
        /// the colour used by the add.
        /// </summary>
        public void LoadConfig(SyncConfig config, CategoryColor color)
        {
            SyncConfig = config;
            try
            {
                // None gets an explicit mapping, and every other value is cast by its number, so
                // both enums must share numbering for a colour to carry over. Any exception falls
                // back to no colour.
                if (color == PELDEBEX.Library.Common.CategoryColor.None)
                    CategoryColor = rdoCategoryColor.olCategoryColorNone;
                else
                    CategoryColor = (rdoCategoryColor)color;
            }
            catch
            {
                CategoryColor = rdoCategoryColor.olCategoryColorNone;
            }
        }

        /// <summary>
        /// Fills both out lists: the server headers first, then one header per Outlook category
        /// whose LastSync comes from the matching server header. A failure on either side is logged
        /// and rethrown, so neither list should be used after an exception.
        /// </summary>
        protected override void GetOutlookAndInfoFloHeaders(out IList<OutlookCategoryHeader> outlookItemHeaders, out IList<CategoryHeaderLong> categoryHeaders)
        {
            Dictionary<string, CategoryHeaderLong> categoryHeadersDic;
            try
            {
                // All category headers of the logged-in user; this list is returned through the
                // out parameter unchanged.
                categoryHeaders = ServerProvider.Server.CategoryDB.LoadAllCategoryHeaders(Global.Global.LoginUserId);

                // Indexed by Outlook CategoryID so each Outlook category can find its header;
                // headers without an id are skipped, and for a repeated id the first header wins.
                categoryHeadersDic = new Dictionary<string, CategoryHeaderLong>();
                foreach (CategoryHeaderLong categoryHeader in categoryHeaders)
                {
                    if(String.IsNullOrEmpty(categoryHeader.OutlookEntryId))
                        continue; //(shouldn't happen)
                    if (categoryHeadersDic.ContainsKey(categoryHeader.OutlookEntryId))
                        continue; //(shouldn't happen)
                    categoryHeadersDic.Add(categoryHeader.OutlookEntryId, categoryHeader);
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to get CategoryItemHeader list from InfoFlo server!", ex);
                throw new ApplicationException("Failed to get CategoryItemHeader list from InfoFlo server!", ex);
            }

            //*****************************
            //Load Outlook entities into a list.
            //*****************************
            outlookItemHeaders = new List<OutlookCategoryHeader>();
            Redemption.RDOCategories categories;
            try
            {
                // Categories are read from the session rather than from a folder, so the store and
                // folder ids below are left empty.
                categories = OutlookObj.RdoSession.Categories;
                foreach (RDOCategory category in categories)
                {
                    // A LastTimeUsed later than the local clock is replaced by the SQL minimum
                    // date, and any other value is converted to UTC. For example, a category
                    // stamped one hour ahead of now gets the minimum date.
                    DateTime lastModified = category.LastTimeUsed > DateTime.Now ? Constants.SqlMinimumDateTime : category.LastTimeUsed.ToUniversalTime();

                    OutlookCategoryHeader outlookItemHeader = new OutlookCategoryHeader()
                    {
                        Id = category.CategoryID,
                        OutlookStoreId = string.Empty,
                        OutlookFolderId = string.Empty,
                        LastModified = lastModified,
                    };
                    CategoryHeaderLong categoryHeader;
                    // categoryHeadersDic is always assigned by this point because the catch above
                    // rethrows; an Outlook category with no matching header keeps LastSync at its
                    // default value.
                    categoryHeadersDic.TryGetValue(outlookItemHeader.Id, out categoryHeader);
                    if(categoryHeader != null)
                        outlookItemHeader.LastSync = categoryHeader.LastSyncExternal;                        
                    
                    outlookItemHeaders.Add(outlookItemHeader);
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to get category headers from Outlook store!", ex);
                throw new ApplicationException("Failed to get category headers from Outlook store!", ex);
            }
        }

        protected override OutlookCategoryItem LoadEntityFromOutlook(OutlookCategoryHeader headerSrc)
        {
            try
            {
                RDOCategories categories = OutlookObj.RdoSession.Categories;
                RDOCategory category=null;
                // Found by a linear scan comparing each CategoryID with the header id.
                foreach (RDOCategory cat in categories)
                {
                    if (cat.CategoryID == headerSrc.Id)
                    {
                        category = cat;
                        break;
                    }
                }
                if (category == null)
                {
                    m_logger.ErrorFormat("Failed to fetch RDOCategory '{0}' from Outlook!", GetIdLog(headerSrc.Id));
                    // This exception is caught by the catch below and wrapped again, so a missing
                    // category is logged twice.
                    throw new ApplicationException("RDOCategory is null!");
                }

                return new OutlookCategoryItem(category);
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to load RDOCategory from Outlook store! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to load RDOCategory from Outlook store!", ex);
            }
        }

        protected override CategorySyncItem LoadEntityFromInfoFlo(CategoryHeaderLong headerDest)
        {
            try
            {
                // Reads the full category by the header's Id; the returned item carries that same
                // Id.
                CategoryLong category = ServerProvider.Server.CategoryDB.Read(headerDest.Id);

                return new CategorySyncItem()
                {
                    CategoryLong = category,
                    Id = headerDest.Id,
                };
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to load CategorySyncItem from InfoFlo! {0}", GetHeaderDestLog(headerDest)), ex);
                throw new ApplicationException("Failed to load CategorySyncItem from InfoFlo!", ex);
            }
        }

        protected override OutlookCategoryItem AddInfoFloEntityToOutlook(CategorySyncItem entityDest)
        {
            try
            {
                CategoryLong categoryLong = entityDest.CategoryLong;
                // Created with the configured colour, then LastTimeUsed is stamped with the local
                // time, which header loading later reads back as the category's LastModified.
                RDOCategory category = OutlookObj.RdoSession.Categories.Add(categoryLong.Category.Name, CategoryColor, null);
                category.LastTimeUsed = DateTime.Now;
                // A category without a CategoryID yields null instead of an item.
                return category != null && category.CategoryID != null ? new OutlookCategoryItem(category) : null;
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to add category item to Outlook! Id='{0}'", GetIdLog(entityDest.Id)), ex);
                throw new ApplicationException("Failed to add category item to Outlook!", ex);
            }
        }

        protected override DateTime UpdateInfoFloEntityToOutlook(CategorySyncItem entityDest, OutlookCategoryHeader srcHeader)
        {
            try
            {
                CategoryLong categoryLong = entityDest.CategoryLong;
                RDOCategories categories = OutlookObj.RdoSession.Categories;
                RDOCategory category=null;
                foreach (RDOCategory cate in categories)
                {
                    if (cate.CategoryID == srcHeader.Id)
                    {
                        category = cate;
                        break;
                    }
                }
                // A category that is no longer in Outlook is not treated as an error here; the SQL
                // minimum date is returned as the modification time.
                if (category == null)
                    return Constants.SqlMinimumDateTime;
                
                category.Name = categoryLong.Category.Name;
                // Stamping the local time marks the rename as a modification; the value is read
                // back and converted to UTC so it matches how headers report LastModified.
                category.LastTimeUsed = DateTime.Now;

                return category.LastTimeUsed.ToUniversalTime();
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to update category item to Outlook store! Id='{0}'", GetIdLog(entityDest.Id)), ex);
                throw new ApplicationException("Failed to update category item to Outlook store!", ex);
            }
        }

        protected override void DeleteEntityFromOutlook(OutlookCategoryHeader headerSrc, CategoryHeaderLong headerDest)
        {
            RDOCategory category=null;
            try
            {
                RDOCategories categories = OutlookObj.RdoSession.Categories;
                foreach (RDOCategory cate in categories)
                {
                    if (cate.CategoryID == headerSrc.Id)
                    {
                        category = cate;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to fetch RDOCategory from Outlook! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to fetch RDOCategory from Outlook!", ex);
            }
            // Checked outside the lookup try, so this exception is not caught and wrapped a second
            // time.
            if (category == null)
            {
                m_logger.ErrorFormat("RDOCategory from Outlook is null! {0}", GetHeaderSrcLog(headerSrc));
                throw new ApplicationException("RDOCategory from Outlook is null!");
            }
            try
            {
                category.Delete(); 
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to delete RDOCategory from Outlook! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to delete RDOCategory from Outlook!");
            }
        }

        protected override OutlookCategoryHeader AddOutlookHeader(OutlookCategoryItem entitySrc, CategoryHeaderLong categoryHeader)
        {
            // Saves the link between the server category and the new Outlook CategoryID, with the
            // server header's LastModified as LastSync and the Outlook item's LastModified as
            // LastSyncExternal.
            categoryHeader = AddOrUpdateCategoryHeader(categoryHeader.Id, entitySrc.Id, categoryHeader.LastModified, entitySrc.LastModified);

            // LastSync equals LastModified, so the returned Outlook header shows no change since
            // the last sync.
            return new OutlookCategoryHeader()
            {
                Id = entitySrc.Id,
                OutlookFolderId = string.Empty,
                OutlookStoreId = string.Empty,
                LastModified = entitySrc.LastModified,
                LastSync = entitySrc.LastModified,
            };
        }

        protected override void UpdateOutlookHeader(OutlookCategoryHeader headerSrc, CategoryHeaderLong headerDest, DateTime lastModified)
        {
            // Both headers take the same time, but the server header keeps its own LastSync and
            // only its LastSyncExternal moves before it is saved.
            headerSrc.LastModified = lastModified;
            headerSrc.LastSync = lastModified;

            headerDest.LastSyncExternal = lastModified;
            AddOrUpdateCategoryHeader(headerDest.Id, headerSrc.Id, headerDest.LastSync, headerDest.LastSyncExternal);
        }

        protected override void DeleteOutlookHeader(OutlookCategoryHeader headerSrc)
        {
            m_logger.DebugFormat("DeleteCategoryHeader: {0}", GetHeaderSrcLog(headerSrc));

            // The server call receives a header that holds only the Outlook CategoryID, with no
            // category Id or user set.
            CategoryHeaderLong categoryHeaderLong = new CategoryHeaderLong() { OutlookEntryId = headerSrc.Id };
            try
            {
                ServerProvider.Server.CategoryDB.DeleteCategoryHeaders(categoryHeaderLong);
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to delete category header from server! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to delete category header from server!", ex);
            }
        }

        protected override void UpdateInfoFloHeader(CategoryHeaderLong headerDest, OutlookCategoryHeader headerSrc, DateTime lastModified)
        {
            headerDest.OutlookEntryId = headerSrc.Id;
            headerDest.LastSync = lastModified;
            // Clamped so the Outlook sync time is never stored in the future: a LastSync of
            // tomorrow is saved as the current UTC time, while a past LastSync is kept as it is.
            headerDest.LastSyncExternal = headerSrc.LastSync > DateTime.UtcNow ? DateTime.UtcNow : headerSrc.LastSync;

            AddOrUpdateCategoryHeader(headerDest.Id, headerDest.OutlookEntryId, headerDest.LastSync, headerDest.LastSyncExternal);
        }

        protected override CategorySyncItem AddOutlookEntityToInfoFlo(OutlookCategoryItem entitySrc)
        {
            try
            {
                CategorySyncItem categorySyncItem = new CategorySyncItem();
                RDOCategory cate = entitySrc.Category;
                // An item with no RDOCategory yields null, and nothing is written on the server.
                if (cate == null)
                    return null;

                // Categories are matched by name among the children of the category root. An
                // Outlook category whose name already exists there is linked to that server
                // category instead of creating a second one; Guid.Empty means no child has that
                // name.
                Guid categoryid = Shared.CategoryDB.GetCategoryId(cate.Name, Shared.CategoryDB.GetCategoryRoot().CategoryId);
                if (categoryid == Guid.Empty)
                {
                    // New categories are children of the root and owned by the logged-in user,
                    // which is what IsDeleteAllowed later requires before removing them.
                    Category category = new Category() { ParentId = Shared.CategoryDB.GetCategoryRoot().CategoryId, Name = cate.Name, OwnerId = Global.Global.LoginUserId };
                    CategoryLong categoryLong = new CategoryLong() { Category = category, OwnerEntity = new EntityBase(EntityType.Category, Global.Global.LoginUserId) };
                    categoryid = Shared.CategoryDB.Insert("CategorySync", categoryLong);
                }

                // Reread so the item holds the category as stored on the server, whether it was
                // found or just inserted.
                categorySyncItem.CategoryLong = Shared.CategoryDB.Read(categoryid);
                return categorySyncItem;
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to add Outlook RDOCategory to InfoFlo! Id='{0}'", GetIdLog(entitySrc.Id)), ex);
                throw new ApplicationException("Failed to add Outlook RDOCategory to InfoFlo!", ex);
            }
        }

        protected override CategoryHeaderLong AddInfoFloHeader(CategorySyncItem entityDest, OutlookCategoryHeader outlookHeader)
        {
            // The server category's ModifiedOn becomes LastSync, and the Outlook header's
            // LastModified becomes LastSyncExternal.
            return AddOrUpdateCategoryHeader(entityDest.Id, outlookHeader.OutlookEntryId, entityDest.CategoryLong.Category.ModifiedOn, outlookHeader.LastModified);
        }

        protected override DateTime UpdateOutlookEntityToInfoFlo(OutlookCategoryItem entitySrc, CategoryHeaderLong destHeader)
        {
            try
            {
                CategoryLong categoryLong = ServerProvider.Server.CategoryDB.Read(destHeader.Id);

                // Categories owned by other users are left untouched, and their current server
                // ModifiedOn is returned.
                DateTime lastModifiedNew = categoryLong.Category.ModifiedOn;

                if (categoryLong.Category.OwnerId == Global.Global.LoginUserId)
                {
                    string name = entitySrc.Category.Name;
                    Guid categoryId = Shared.CategoryDB.GetCategoryId(name, Shared.CategoryDB.GetCategoryRoot().CategoryId);
                    // The Outlook name is taken only when no root child has that name or the name
                    // already belongs to this category. For example, renaming to "Work" while
                    // another root category is named "Work" keeps the old name, but Update still
                    // runs.
                    if (categoryId == Guid.Empty || destHeader.Id == categoryId)
                        categoryLong.Category.Name = entitySrc.Category.Name;
                    Shared.CategoryDB.Update("CategorySync", categoryLong);
                    // Reread after the update so the returned time is the ModifiedOn the server
                    // assigned.
                    categoryLong = Shared.CategoryDB.Read(categoryLong.Category.Id);
                    lastModifiedNew = categoryLong.Category.ModifiedOn;
                }
                return lastModifiedNew;
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to update category item to InfoFlo! Id='{0}'", GetIdLog(entitySrc.Id)), ex);
                throw new ApplicationException("Failed to update category item to InfoFlo!", ex);
            }
        }

        protected override void DeleteEntityFromInfoFlo(CategoryHeaderLong categoryHeader, OutlookCategoryHeader outlookHeader)
        {
            // Headers already marked deleted skip the server delete entirely.
            if (!categoryHeader.IsDeleted)
            {
                try
                {
                    // A category that may not be deleted is skipped silently, with no error
                    // raised.
                    if (IsDeleteAllowed(categoryHeader.Id))
                        Shared.CategoryDB.Delete(this, categoryHeader.Id);
                }
                catch (Exception ex)
                {
                    m_logger.Error(String.Format("Failed to delete category item from InfoFlo! {0}", GetHeaderDestLog(categoryHeader)), ex);
                    throw new ApplicationException("Failed to delete category item from InfoFlo!", ex);
                } 
            }
        }

        protected override void DeleteInfoFloHeader(CategoryHeaderLong headerDest)
        {
            m_logger.DebugFormat("DeleteCategoryHeader: {0}", GetHeaderDestLog(headerDest));
                
            try
            {
                // Same guard as the entity delete, so the header of a category owned by another
                // user or having children stays on the server.
                if (IsDeleteAllowed(headerDest.Id))
                    ServerProvider.Server.CategoryDB.DeleteCategoryHeaders(headerDest);
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to delete Category header from server! {0}", GetHeaderDestLog(headerDest)), ex);
                throw new ApplicationException("Failed to delete Category header from server!", ex);
            }
        }

        /// <summary>
        /// True only for a category the logged-in user owns that has no child categories; a null
        /// child list also counts as not allowed.
        /// </summary>
        private bool IsDeleteAllowed(Guid categoryId)
        {
            CategoryLong category = Shared.CategoryDB.Read(categoryId);
            if (category.Category.OwnerId != Global.Global.LoginUserId)
                return false;
            IList<Category> childCategories = ServerProvider.Server.CategoryDB.CategoriesFromParentId(categoryId);
            if (childCategories == null || childCategories.Count > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Loads the user's header by category Id and overwrites its link and sync times, or builds
        /// a new one for the logged-in user when none exists. It then saves the header either way
        /// and returns the saved object; every header add or update in this class goes through
        /// here.
        /// </summary>
        private CategoryHeaderLong AddOrUpdateCategoryHeader(Guid categoryId, string entryId, DateTime lastSync, DateTime lastSyncExternal)
        {
            m_logger.DebugFormat("AddOrUpdateCategoryHeader: CategoryId='{0}', EntryId='{1}', LastSync='{2}', LastSyncExternal='{3}'",GetIdLog(categoryId), GetIdLog(entryId), lastSync, lastSyncExternal);

            CategoryHeaderLong categoryHeader = ServerProvider.Server.CategoryDB.LoadCategoryHeader(categoryId);
            if (categoryHeader != null)
            {
                categoryHeader.OutlookEntryId = entryId;
                categoryHeader.LastSync = lastSync;
                categoryHeader.LastSyncExternal = lastSyncExternal;
            }
            else
            {
                categoryHeader = new CategoryHeaderLong()
                {
                    Id = categoryId,
                    UserId = Global.Global.LoginUserId,
                    OutlookEntryId = entryId,
                    LastSync = lastSync,
                    LastSyncExternal = lastSyncExternal,
                };
            }

            try
            {
                ServerProvider.Server.CategoryDB.SaveOrUpdateCategoryHeaders(categoryHeader);
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to save or update category header from server! {0}", GetHeaderDestLog(categoryHeader)), ex);
                throw new ApplicationException("Failed to save or update category header from server!", ex);
            }

            return categoryHeader;
        }
    }
}
