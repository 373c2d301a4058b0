/*
 * Synchronizes Outlook appointments in a configured set of folders with calendar items on the
 * server, by filling in the hooks of the generic OutlookSync base class. LoadConfig must run
 * first, because it supplies the folder list and initialises CalendarUtility. The header scan
 * comes next. It reads each folder's MAPI table, copies the last sync time from the matching
 * server header, and remembers the default folder in m_rdoFolderDefault, which both add overrides
 * use later. The load, add, update and delete overrides move single items through the Redemption
 * session, CalendarUtility and the server CalendarDB. They log any failure and rethrow it as an
 * ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using log4net;
using Redemption;
using ADODB;
using PELDEBEX.Client.Outlook.Sync;
using PELDEBEX.ServerCluster.Sync;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Sync.Outlook;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.DataContracts;
using PELDEBEX.ServerCluster.Contact;

using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ClientProvider;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Framework;
using ControlMessages = PELDEBEX.Client.Framework.Default.ControlMessages;
using PELDEBEX.Client.Framework.Default.EventArgs;
using Constants = PELDEBEX.ServerCluster.Common.Constants;


namespace PELDEBEX.Client.Outlook.Sync
{
    public class CalendarSync : OutlookSync<OutlookCalendarHeader, CalendarHeaderLong, OutlookCalendarItem, CalendarSyncItem>
    {
        #region Fields

        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set during the folder scan in GetAllHeadersFromOutlook, only for a folder flagged
        /// IsDefault that opened successfully. Both add overrides write into it. Without such a
        /// scan it stays null or keeps the folder from an earlier scan.
        /// </summary>
        RDOFolder m_rdoFolderDefault = null;

        #endregion

        #region Properties

        /// <summary>
        /// Each entry is identified by StoreId and EntryId. Only LoadConfig sets this list, and the
        /// header scan and AllowDeleteDest read it.
        /// </summary>
        public IList<Folder> Folders { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Must be called before any header scan or AllowDeleteDest, since both iterate Folders.
        /// </summary>
        public void LoadConfig(SyncConfig config, IList<Folder> folders)
        {
            SyncConfig = config;

            //Load folders
            Folders = folders;

            CalendarUtility.Init();
        }

        /// <summary>
        /// Returns an empty string for a null header so log calls need no null check. Times are
        /// printed as yyyyMMdd-HH:mm:ss.
        /// </summary>
        protected override string GetHeaderSrcLog(OutlookCalendarHeader header)
        {
            if (header == null)
                return "";

            return string.Format(
                "Id={0}, Subject='{1}', Folder={2}, Store={3}, LastModified={4:yyyyMMdd-HH:mm:ss}, LastSync={5:yyyyMMdd-HH:mm:ss}, IsDeleted={6}",
                GetIdLog(header.Id), header.Subject, GetIdLog(header.OutlookFolderId), GetIdLog(header.OutlookStoreId), header.LastModified, header.LastSync, header.IsDeleted ? "True" : "False"
            );
        }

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
            return "calendar";
        }

        protected override string GetEntityNamePlural()
        {
            return "calendars";
        }

        /// <summary>
        /// Allows deleting a server item only when its store ID and folder ID both match one
        /// configured folder. If Folders is empty, the result is always false.
        /// </summary>
        protected override bool AllowDeleteDest(CalendarHeaderLong entityDest)
        {
            foreach (Folder folder in Folders)
            {
                if (entityDest.OutlookStoreId == folder.StoreId &&
                    entityDest.OutlookFolderId == folder.EntryId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The server header list is read twice per pass: once inside GetAllHeadersFromOutlook for
        /// LastSync matching, and once here as the destination list.
        /// </summary>
        protected override void GetOutlookAndInfoFloHeaders(out IList<OutlookCalendarHeader> headerSrcList, out IList<CalendarHeaderLong> headerDestList)
        {
            headerSrcList = GetAllHeadersFromOutlook();
            headerDestList = GetAllHeadersFromInfoFlo();
        }

        /// <summary>
        /// Builds one header per table row, without opening each appointment. A bad row is logged
        /// and skipped. Any other failure, such as an unknown store ID, aborts the whole scan with
        /// an ApplicationException.
        /// </summary>
        private IList<OutlookCalendarHeader> GetAllHeadersFromOutlook()
        {
            List<OutlookCalendarHeader> headerSrcList = new List<OutlookCalendarHeader>();

            // Server headers are loaded here only to copy their LastSyncExternal onto matching
            // Outlook headers at the end.
            IList<CalendarHeaderLong> headerDestList = null;

            try
            {
                //1) Get all calendars folder headers
                headerDestList = ServerProvider.Server.CalendarDB.LoadAllCalendarItemHeaders();

                //2) Get all calendars from store folders
                foreach (Folder folder in Folders)
                {
                    // The store is resolved from the folder's StoreId, and then the folder is
                    // opened inside it by EntryId with best-access and modify flags.
                    RDOStore rdoStore = OutlookObj.RdoSession.Stores.UnwrapStore(OutlookObj.RdoSession.Stores.GetStoreFromID(folder.StoreId));
                    RDOFolder rdoFolder = rdoStore.GetFolderFromID(folder.EntryId, MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY);

                    // A configured folder that no longer resolves is logged and skipped, so the
                    // other folders are still scanned.
                    if (rdoFolder == null)
                    {
                        m_logger.ErrorFormat("RDOFolder: Path='{0}', Id='{1}' does not exist!", folder.Path, GetIdLog(folder.EntryId));
                        continue;
                    }

                    RDOItems rdoItems = rdoFolder.Items;

                    if (folder.IsDefault)
                        m_rdoFolderDefault = rdoFolder;

                    // Selects only the header columns, including one property addressed by its
                    // proptag schema name. The result comes back as an ADO recordset.
                    string request = string.Format("SELECT EntryID, {0}, GlobalAppointmentID, LastModificationTime, Subject, Start FROM Folder", "\"http://schemas.microsoft.com/mapi/proptag/0x66700102\"");
                    _Recordset rs = (_Recordset)rdoItems.MAPITable.ExecSQL(request);
                    m_logger.DebugFormat("Executed MAPITable query: '{0}' on '{1}'!", request, rdoFolder.Name);

                    // MoveNext sits in finally, so it also runs after continue and after a caught
                    // row failure. Without it the loop would never advance past a bad row.
                    while (!rs.EOF)
                    {
                        try
                        {
                            string entryId = OutlookObj.GetEntryId(rs);

                            if (string.IsNullOrEmpty(entryId))
                                continue;

                            // Times are converted to UTC. LastSync starts at the SQL minimum until
                            // a server header matches. StartDate is then cut to its date, so a
                            // start of 14:30 UTC becomes 00:00 UTC of that day.
                            OutlookCalendarHeader headerSrc = new OutlookCalendarHeader()
                            {
                                Id = entryId,
                                OutlookStoreId = folder.StoreId,
                                OutlookFolderId = rdoFolder.EntryID,
                                MessageId = (string)rs.Fields["GlobalAppointmentID"].Value,
                                LastModified = ((DateTime)rs.Fields["LastModificationTime"].Value).ToUniversalTime(),
                                IsDeleted = false,
                                LastSync = Constants.SqlMinimumDateTime,
                                Subject = (string)rs.Fields["Subject"].Value,
                                StartDate = ((DateTime)rs.Fields["Start"].Value).ToUniversalTime(),
                            };
                            //make server ready
                            headerSrc.StartDate = headerSrc.StartDate.Date;

                            headerSrcList.Add(headerSrc);
                        }
                        catch (Exception ex)
                        {
                            m_logger.Error("Failed to create OutlookCalendarHeader!", ex);
                            continue;
                        }

                        finally
                        {
                            rs.MoveNext();
                        }
                    }
                }

                //update LastSync for srcList
                foreach (CalendarHeaderLong headerDest in headerDestList)
                {
                    // A server header matches an Outlook header by the entry, folder and store ID
                    // triple, or by equal global appointment IDs. The deferred query runs again
                    // for both Count and First.
                    var selectedList = (from outlookItem in headerSrcList
                                        where (outlookItem.Id == headerDest.OutlookEntryId &&
                                            outlookItem.OutlookFolderId == headerDest.OutlookFolderId &&
                                            outlookItem.OutlookStoreId == headerDest.OutlookStoreId) ||
                                            outlookItem.MessageId == headerDest.GlobalAppointmentId
                                        select outlookItem);

                    // LastSync is copied only for exactly one match. Zero or several matches leave
                    // it at the SQL minimum.
                    if (selectedList.Count() == 1)
                    {
                        selectedList.First().LastSync = headerDest.LastSyncExternal;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to get OutlookCalendarHeader list from Outlook!", ex);
                throw new ApplicationException("Failed to get OutlookCalendarHeader list from Outlook!", ex);
            }

            return headerSrcList;
        }

        /// <summary>
        /// Any server failure is logged and rethrown as an ApplicationException, so the sync pass
        /// stops instead of working from an empty list.
        /// </summary>
        private IList<CalendarHeaderLong> GetAllHeadersFromInfoFlo()
        {
            try
            {
                //1) Get all calendars folder headers
                return ServerProvider.Server.CalendarDB.LoadAllCalendarItemHeaders();
            }
            catch (Exception ex)
            {
                m_logger.Error("Failed to get CalendarItemHeader list from InfoFlo server!", ex);
                throw new ApplicationException("Failed to get CalendarItemHeader list from InfoFlo server!", ex);
            }
        }

        /// <summary>
        /// The message is fetched by its entry ID and store ID. A fetch error, or a message that is
        /// not an appointment (the as cast yields null), becomes an ApplicationException.
        /// </summary>
        protected override OutlookCalendarItem LoadEntityFromOutlook(OutlookCalendarHeader headerSrc)
        {
            RDOAppointmentItem rdoAppointmentItem = null;

            try
            {
                rdoAppointmentItem = OutlookObj.RdoSession.GetMessageFromID(headerSrc.OutlookEntryId, headerSrc.OutlookStoreId, MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY) as RDOAppointmentItem;
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to fetch RDOAppointmentItem from Outlook store! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to fetch RDOAppointmentItem from Outlook store!", ex);
            }

            if (rdoAppointmentItem == null)
            {
                m_logger.ErrorFormat(string.Format("RDOAppointmentItem from Outlook store is null! {0}", GetHeaderSrcLog(headerSrc)));
                throw new ApplicationException("RDOAppointmentItem from Outlook store is null!");
            }

            return new OutlookCalendarItem(rdoAppointmentItem);
        }

        /// <summary>
        /// The Outlook item is deleted first. The server header is removed only after that delete
        /// succeeds, so a failed delete leaves both sides unchanged.
        /// </summary>
        protected override void DeleteEntityFromOutlook(OutlookCalendarHeader headerSrc, CalendarHeaderLong headerDest)
        {
            RDOAppointmentItem item = null;

            try
            {
                item = OutlookObj.RdoSession.GetMessageFromID(headerSrc.OutlookEntryId, headerSrc.OutlookStoreId, MAPIConstants.MAPI_BEST_ACCESS | MAPIConstants.MAPI_MODIFY) as RDOAppointmentItem;
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to fetch RDOAppointmentItem from Outlook store! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to fetch RDOAppointmentItem from Outlook store!", ex);
            }

            if (item == null)
            {
                m_logger.Error(string.Format("RDOAppointmentItem from Outlook store is null! {0}", GetHeaderSrcLog(headerSrc)));
                throw new ApplicationException("RDOAppointmentItem from Outlook store is null!");
            }

            try
            {
                item.Delete();
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to delete RDOAppointmentItem from Outlook store! {0}", GetHeaderSrcLog(headerSrc)), ex);
                throw new ApplicationException("Failed to delete RDOAppointmentItem from Outlook store!", ex);
            }

            DeleteHeader(headerDest);
        }

        /// <summary>
        /// A null header is a no-op. The delete is sent only if the server still returns a header
        /// for that Id, so a header that is already gone is not an error.
        /// </summary>
        private void DeleteHeader(CalendarHeaderLong destHeader)
        {
            if (destHeader == null)
                return;

            try
            {
                CalendarHeaderLong calendarHeader = ServerProvider.Server.CalendarDB.GetCalendarItemHeader(destHeader.Id);
                if (calendarHeader != null)
                    ServerProvider.Server.CalendarDB.DeleteCalendarItemHeader(destHeader);
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to delete CalendarItemHeader from InfoFlo! {0}", GetHeaderDestLog(destHeader)), ex);
                throw new ApplicationException("Failed to delete CalendarItemHeader from InfoFlo!", ex);
            }
        }

        /// <summary>
        /// The new server item is filed under the default folder's entry ID and store ID, whatever
        /// folder the appointment came from.
        /// </summary>
        protected override CalendarSyncItem AddOutlookEntityToInfoFlo(OutlookCalendarItem entitySrc)
        {
            try
            {
                CalendarLong addedCalendar = CalendarUtility.AddCalendarItemLong(entitySrc.Item, m_rdoFolderDefault.EntryID, m_rdoFolderDefault.StoreID);

                IModule module = ModuleInfoCollection.InstanceOf()["Calendar.Main.Modules.Storage"].PrimaryModule;
                // The calendar GUI is refreshed only when the storage module reports the logged-in
                // user. Otherwise the add happens silently.
                ParameterEventArgs<Guid> args = (ParameterEventArgs<Guid>)module.PerformAction("Calendar.Main.SupportedKeys.GetUserId", this, null);

                if (args.Value == Global.Global.LoginUserId)
                {
                    module.PerformAction("Calendar.Main.SupportedKeys.SyncRefreshCalendarItemInGUI", this, new ParameterEventArgs<CalendarLong>(addedCalendar));
                }

                // Returns null unless the server produced a calendar with a non-empty Id.
                return (addedCalendar != null && addedCalendar.Calendar != null && addedCalendar.Calendar.Id != Guid.Empty) ? new CalendarSyncItem() { calendarLong = addedCalendar } : null;
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to add Outlook RDOAppointmentItem to InfoFlo! Id='{0}'", GetIdLog(entitySrc.Id)), ex);
                throw new ApplicationException("Failed to add Outlook RDOAppointmentItem to InfoFlo!", ex);
            }
        }

        /// <summary>
        /// Reads the full server item, merges the Outlook appointment into it, and returns the
        /// ModifiedOn of the object that was read. The base class receives that value as the new
        /// sync time.
        /// </summary>
        protected override DateTime UpdateOutlookEntityToInfoFlo(OutlookCalendarItem entitySrc, CalendarHeaderLong headerDest)
        {
            try
            {
                CalendarLong destItem = ServerProvider.Server.CalendarDB.Read(headerDest.Id, true);
                CalendarLong modifiedCalendar = CalendarUtility.UpdateCalendarItemLong(entitySrc.Item, destItem, headerDest);

                IModule module = ModuleInfoCollection.InstanceOf()["Calendar.Main.Modules.Storage"].PrimaryModule;
                ParameterEventArgs<Guid> args = (ParameterEventArgs<Guid>)module.PerformAction("Calendar.Main.SupportedKeys.GetUserId", this, null);

                if (args.Value == Global.Global.LoginUserId)
                {
                    module.PerformAction("Calendar.Main.SupportedKeys.SyncRefreshCalendarItemInGUI", this, new ParameterEventArgs<CalendarLong>(modifiedCalendar));
                }

                return destItem.Calendar.ModifiedOn;
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to update Outlook RDOAppointmentItem to InfoFlo! Id='{0}'", GetIdLog(entitySrc.Id)), ex);
                throw new ApplicationException("Failed to update Outlook RDOAppointmentItem to InfoFlo!", ex);
            }
        }

        /// <summary>
        /// The appointment is created in the default folder only when both the calendar and its
        /// header are present.
        /// </summary>
        protected override OutlookCalendarItem AddInfoFloEntityToOutlook(CalendarSyncItem entityDest)
        {
            try
            {
                CalendarLong calendarLong = entityDest.calendarLong;
                CalendarHeaderLong calendarHeader = entityDest.calendarHeader;

                if (calendarLong != null && calendarHeader != null)
                {
                    CalendarUtility.AddRDOAppointmentItem(m_rdoFolderDefault, calendarLong, calendarHeader);
                }

                // The returned item wraps only the subject and has no RDO item, so only its
                // DisplayTitle and ToString can be used.
                return new OutlookCalendarItem(calendarLong.Calendar.Subject);
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to add CalendarItem to Outlook! Id='{0}'", GetIdLog(entityDest.Id)), ex);
                throw new ApplicationException("Failed to add CalendarItem to Outlook!", ex);
            }
        }

        /// <summary>
        /// The synced item is deleted on the server first. The GUI is told to remove it only if the
        /// header was not already marked deleted and the storage module's user is the logged-in
        /// user.
        /// </summary>
        protected override void DeleteEntityFromInfoFlo(CalendarHeaderLong calendarHeader, OutlookCalendarHeader outlookItemHeader)
        {
            try
            {
                ServerProvider.Server.CalendarDB.DeleteSyncedItem(calendarHeader.Id);

                if (!calendarHeader.IsDeleted)
                {
                    IModule module = ModuleInfoCollection.InstanceOf()["Calendar.Main.Modules.Storage"].PrimaryModule;
                    ParameterEventArgs<Guid> args = (ParameterEventArgs<Guid>)module.PerformAction("Calendar.Main.SupportedKeys.GetUserId", this, null);

                    if (args.Value == Global.Global.LoginUserId)
                    {
                        module.PerformAction("Calendar.Main.SupportedKeys.RemoveCalendarItemFromGUI", this, new ParameterEventArgs<Guid>(calendarHeader.Id));
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to delete CalendarItem from InfoFlo! {0}", GetHeaderDestLog(calendarHeader)), ex);
                throw new ApplicationException("Failed to delete CalendarItem from InfoFlo!", ex);
            }
        }

        protected override CalendarSyncItem LoadEntityFromInfoFlo(CalendarHeaderLong headerDest)
        {
            try
            {
                // Id is set before calendarLong. Once calendarLong is assigned, the Id getter
                // reports the calendar's own Id instead.
                CalendarSyncItem calendarSyncItem = new CalendarSyncItem() { Id = headerDest.Id };

                CalendarLong calendarLong = ServerProvider.Server.CalendarDB.Read(headerDest.Id, true);
                calendarSyncItem.calendarLong = calendarLong;
                calendarSyncItem.calendarHeader = headerDest;

                return calendarSyncItem;
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to load CalendarItem from InfoFlo! {0}", GetHeaderDestLog(headerDest)), ex);
                throw new ApplicationException("Failed to load CalendarItem from InfoFlo!", ex);
            }
        }

        /// <summary>
        /// The appointment is updated through CalendarUtility. The calendar's ModifiedOn is
        /// returned as the new sync time.
        /// </summary>
        protected override DateTime UpdateInfoFloEntityToOutlook(CalendarSyncItem entityDest, OutlookCalendarHeader headerSrc)
        {
            try
            {
                if (entityDest != null)
                {
                    CalendarLong calendarLong = entityDest.calendarLong;
                    CalendarHeaderLong calendarHeader = entityDest.calendarHeader;


                    if (calendarLong != null && calendarHeader != null)
                    {
                        CalendarUtility.UpdateRDOAppointmentItem(calendarLong, calendarHeader);
                    }

                    return calendarLong.Calendar.ModifiedOn;
                }

                // A null entity leaves Outlook untouched and returns the SQL minimum date.
                return Constants.SqlMinimumDateTime;
            }
            catch (Exception ex)
            {
                m_logger.Error(string.Format("Failed to update CalendarItem to Outlook! Id='{0}'", GetIdLog(entityDest.Id)), ex);
                throw new ApplicationException("Failed to update CalendarItem to Outlook!", ex);
            }
        }

        protected override int GetAverageHeaderKeys()
        {
            return 3;
        }

        /// <summary>
        /// Looks up the server item by the Outlook entry ID together with the appointment's global
        /// appointment ID.
        /// </summary>
        internal CalendarLong FindDestItem(OutlookCalendarItem entitySrc)
        {
            string itemId = entitySrc.Item.GlobalAppointmentID;

            return ServerProvider.Server.CalendarDB.GetItemBySyncIds(entitySrc.Id, itemId);
        }

        #endregion
    }
}
