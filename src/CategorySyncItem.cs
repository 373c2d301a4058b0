using System;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.Client.Outlook.Sync
{
    public class CategorySyncItem : OutlookSyncEntity
    {
        /// <summary>
        /// The field used internally by the class to store the client-class-wrapper, CategoryLong
        /// </summary>
        CategoryLong m_categoryLong;

        /// <summary>
        /// Gets or sets the server entity category. This object wraps the actual server
        /// object. If you need the server entity, then just navigate through CategoryLong.Category
        /// </summary>
        public CategoryLong CategoryLong
        {
            get { return m_categoryLong; }
            set { m_categoryLong = value; }
        }

        /// <summary>
        /// Id backing used for the case that the object has not been retrieved from server. Else this value
        /// is ignored.
        /// </summary>
        private Guid m_id;

        /// <summary>
        /// The title that the object suggests to others.
        /// 
        /// In most cases, if you were to display this object to the user, you would want to display this value.
        /// </summary>
        public override String DisplayTitle
        {
            // Returns an empty title rather than null when no server category has been fetched.
            get { return (object)CategoryLong == null ? string.Empty : CategoryLong.Category.Name; }
        }

        /// <summary>
        /// Gives access to the Category.Id from the CategorySyncItem interface
        /// </summary>
        public Guid Id
        {
            // The cast to object forces a reference null check, bypassing any overloaded == on
            // CategoryLong. Once CategoryLong is set, the id always comes from the server category
            // and m_id is ignored.
            get { return (object)CategoryLong == null ? m_id : CategoryLong.Category.Id; }
            set
            {
                // Only the fallback is written; while CategoryLong is set, assigning Id has no
                // visible effect on the getter.
                m_id = value;
            }
        }
    }
}
