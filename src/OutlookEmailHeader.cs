using System;
using System.Collections.Generic;

using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Outlook.Sync
{
    /// <summary>
    /// Represents an additional layer for integration
    /// and/or compatibility with InfoFlo when sync'ing Outlook entries.
    /// 
    /// This class should add Outlook item properties. The InfoFlo class has
    /// the counterpart. These two classes should never have to be passed to
    /// external methods.
    /// </summary>
    public class OutlookEmailHeader : OutlookSyncHeader
    {
        public OutlookEmailHeader()
            : base()
        {
        }

        /// <summary>
        /// Gets or sets the message id.
        /// </summary>
        /// <value>The message id.</value>
        public string MessageId { get; set; }

        public string Subject { get; set; }

        #region Protected Methods

        /// <summary>
        /// Adds the trimmed message id as a matching key. An empty or null id adds no key, so the
        /// header then matches on its base keys only.
        /// </summary>
        protected override IList<string> GetAdditionalKeys()
        {
            List<string> keys = new List<string>();

            if (!string.IsNullOrEmpty(MessageId))
                keys.Add(MessageId.Trim());

            return keys;
        }

        #endregion
    }
}
