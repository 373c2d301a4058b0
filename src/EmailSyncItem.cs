/*
 * Email sync entity whose display title prefers the loaded email's subject.
 */
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Email;

namespace PELDEBEX.Client.Outlook.Sync
{
    public class EmailSyncItem : OutlookSyncEntity
    {
        private string m_displayTitle;
        public EmailLong EmailLong { get; set; }

        public override string DisplayTitle
        {
            get {
                // The set value shows only while EmailLong or its Email is null; otherwise the
                // subject wins.
                return EmailLong == null || EmailLong.Email== null ? m_displayTitle : EmailLong.Email.Subject;
            }
            set
            {
                m_displayTitle = value;
            }
        }
    }
}
