/*
 * Holds one process-wide Redemption session in a static property that the sync classes read.
 * LoginSession creates and logs it on only when none exists, after checking the profile name
 * case-insensitively; on failure it clears the session and rethrows as ApplicationException.
 * LogoutSession logs off but keeps the object, so a later LoginSession call does nothing.
 * GetEntryId reads an item id from a recordset row.
 */
using System.Reflection;
using System;

using PELDEBEX.Library.Common;
using PELDEBEX.Library.Chilkat;
using PELDEBEX.Library.ClientLibrary;
using PELDEBEX.Library.CommonLibrary;
using Library.Redemption;
using ADODB;

using log4net;
using Redemption;

namespace PELDEBEX.Client.Outlook.Sync
{
    public class OutlookObj
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static RDOSession RdoSession {get; set;}

        /// <summary>
        /// Builds a field name made of urn:schemas:mailheader: followed by the header name for the
        /// given type.
        /// </summary>
        public static string GetHeaderField(EmailHeaderType type)
        {
            return String.Format("urn:schemas:mailheader:{0}", InternalEmailHeaderType.GetHeaderName(type));
        }

        public static void LoginSession(string profile)
        {
            if (RdoSession == null)
            {
                try
                {
                    RdoSession = RedemptionLoader.new_RDOSession();
                    bool res = false;
                    // The profile must be listed among the session's profiles before Logon is
                    // tried; if it is not, the ApplicationException below names the profile and
                    // passes through the catch unchanged.
                    foreach (string prof in RdoSession.Profiles)
                    {
                        if (prof.Equals(profile, StringComparison.CurrentCultureIgnoreCase))
                        {
                            res = true;
                            break;
                        }
                    }
                    if (!res)
                        throw new ApplicationException(String.Format("Failed to find Outlook profile '{0}'!", profile));
                    RdoSession.Logon(profile, null, false, false, null, false);
                }
                catch (Exception ex)
                {
                    m_logger.Error(String.Format("Failed to logon to Outlook profile '{0}'!", profile), ex);
                    // A session that did not log on is dropped, so the next call logs on again.
                    RdoSession = null;
                    if (ex is ApplicationException)
                        throw;
                    throw new ApplicationException(String.Format("Failed to logon to Outlook profile '{0}'!", profile), ex);
                }
            }
        }

        public static void LogoutSession()
        {
            if (RdoSession != null)
            {
                try
                {
                    RdoSession.Logoff();
                }
                catch (Exception ex)
                {
                    m_logger.Error("Failed to logout Outlook session!", ex);
                }
            }
        }

        /// <summary>
        /// Prefers the long-term entry id column and falls back to the EntryID column when that is
        /// DBNull; it returns null when both are DBNull.
        /// </summary>
        public static string GetEntryId(Recordset recordSet)
        {
            string entryId = null;
            if (recordSet.Fields[MAPIConstants.PR_LONGTERM_ENTRYID_FROM_TABLE].Value != System.DBNull.Value)
                entryId = (string)recordSet.Fields[MAPIConstants.PR_LONGTERM_ENTRYID_FROM_TABLE].Value;
            else if (recordSet.Fields["EntryID"].Value != System.DBNull.Value)
                entryId = (string)recordSet.Fields["EntryID"].Value;
            return entryId;
        }
    }
}
