/*
 * Converts calendar items between Outlook appointments, reached through Redemption's RDO objects,
 * and the application's CalendarLong model, in both directions. Going from Outlook to the
 * application, AddCalendarItemLong and UpdateCalendarItemLong build a CalendarLong with
 * GetCalendarItemLong, which uses GetRecurrence and the small enum-mapping helpers. They attach a
 * sync header holding Outlook ids and timestamps and pass both to CommonLib for storage. Going
 * back, AddRDOAppointmentItem and UpdateRDOAppointmentItem write a CalendarLong into an RDO
 * appointment through SetRDOAppointment, then store the refreshed header through the server's
 * CalendarDB. Category names are matched against the static Labels cache, which only Init fills.
 * HTML bodies travel as MHT files under the global temp path, converted each way by MhtLib.
 */
using System;
using System.Collections.Generic;

using log4net;
using Redemption;

using PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Calendar.Main;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Global;
using PELDEBEX.Library.Chilkat;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.Common;
using System.Reflection;
using DayOfWeek = PELDEBEX.ServerCluster.Calendar.DayOfWeek;

namespace PELDEBEX.Client.Outlook.Sync
{
    /// <summary>
    /// Static-only helper class. The only shared state is the logger and the Labels cache, so every
    /// method works on the objects passed in plus the Global login settings.
    /// </summary>
    public class CalendarUtility
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Category cache read by GetLabelId. It starts empty, so any label lookup before Init has
        /// run, or after Init failed, yields Guid.Empty. Init replaces the whole collection rather
        /// than adding to it.
        /// </summary>
        private static IEnumerable<CalendarCategory> Labels = new List<CalendarCategory>();

        /// <summary>
        /// Reads the Outlook item with its recurrence into a CalendarLong, marks it as a new
        /// outgoing calendar item for the logged-in user, and inserts it together with a fresh sync
        /// header. A null appointment gives null and nothing is inserted.
        /// </summary>
        public static CalendarLong AddCalendarItemLong(IRDOAppointmentItem rdoAppointmentItem, string folderId, string storeId)
        {
            var calendarLong = GetCalendarItemLong(rdoAppointmentItem, true);

            if (calendarLong == null)
            {
                return null;
            }
            bool isNew = true;
            var itemNew = new ItemNew(Global.Global.LoginUserId, ItemType.Calendar, Guid.Empty, ItemDirection.Outgoing, isNew, false);
            calendarLong.ItemNew = itemNew;

            // One UtcNow value is used for both LastModified and LastSync, so the two are equal
            // right after insertion. LastSyncExternal stores Outlook's own modification time
            // converted to UTC.
            DateTime date = DateTime.UtcNow;
            CalendarHeaderLong calendarHeader = new CalendarHeaderLong()
                                                    {
                                                        UserId = Global.Global.LoginUserId,
                                                        Id = calendarLong.Calendar.Id,
                                                        LastModified = date,
                                                        OutlookEntryId = rdoAppointmentItem.EntryID,
                                                        OutlookFolderId = folderId,
                                                        OutlookStoreId = storeId,
                                                        GlobalAppointmentId = rdoAppointmentItem.GlobalAppointmentID,
                                                        IsDeleted = false,
                                                        LastSync = date,
                                                        LastSyncExternal = rdoAppointmentItem.LastModificationTime.ToUniversalTime(),
                                                        Type = SyncSourceType.Outlook
                                                    };
            // The stored item's ItemNew is copied back onto the input object, so a caller still
            // holding calendarLong sees the same ItemNew as the returned value.
            CalendarLong calendarItemLong = CommonLib.InstanceOf().InsertCalendarItem(calendarLong, calendarHeader);
            calendarLong.ItemNew = calendarItemLong.ItemNew;
            return calendarItemLong;
        }

        /// <summary>
        /// Maps the item's Outlook recurrence pattern onto a Recurrence, adding one
        /// RecurrenceException for each Outlook exception. Returns null for a non-recurring item.
        /// Exception items are read with getRecurrencInfo false, so building them never recurses
        /// back into this method.
        /// </summary>
        private static Recurrence GetRecurrence(IRDOAppointmentItem item)
        {
            if (!item.IsRecurring)
            {
                return null;
            }
            Recurrence result = new Recurrence();

            var recPattern = item.GetRecurrencePattern();

            // The series counts as all-day when the pattern Duration is 1440 or more. For example,
            // 1440 gives true and 1439 gives false. GetCalendarItemLong uses this flag rather than
            // the item's own AllDayEvent for recurring series.
            result.AllDay = recPattern.Duration >= 1440;
            result.DayOfMonth = recPattern.DayOfMonth;
            result.DayOfWeek = GetDayOfWeek(recPattern.DayOfWeekMask);
            result.Duration = recPattern.Duration;
            result.WeekOfMonth = GetWeekOfMonth(recPattern.Instance);
            result.Periodicity = recPattern.Interval;
            result.MonthOfYear = recPattern.MonthOfYear;
            result.OccurrenceCount = recPattern.Occurrences;
            // Only the Kind is changed here, to Local, and the ticks stay the same. Later calls to
            // ToLocalTime and ToUniversalTime therefore treat the value as local time.
            result.EndTime = new DateTime(recPattern.EndTime.Ticks, DateTimeKind.Local);
            result.Range = GetRange(recPattern.PatternEndKind);
            result.StartTime = new DateTime(recPattern.StartTime.Ticks, DateTimeKind.Local);
            result.RecurrenceFrequency = GetRecurrenceType(recPattern.RecurrenceType);

            // Deleted exceptions are kept in the list as well, with their Deleted flag and
            // OriginalDate. UpdateCalendarItemLong and SetRDOAppointment both rely on that flag.
            foreach (RDOException rdoException in recPattern.Exceptions)
            {
                // If the exception's Item is not an appointment, the cast yields null,
                // GetCalendarItemLong returns null, and the exception is stored without an
                // ExceptionItem.
                IRDOAppointmentItem exItem = rdoException.Item as IRDOAppointmentItem;
                RecurrenceException re = new RecurrenceException
                                             {
                                                 Deleted = rdoException.Deleted,
                                                 OriginalDate = rdoException.OriginalDate,
                                                 ExceptionItem = GetCalendarItemLong(exItem, false)
                                             };
                if (re.ExceptionItem != null)
                {
                    // This tag is what GetCalendarItemLong checks further down before it adds
                    // creator, owner, body upload and relation data to an exception item. The
                    // original date is stored in UTC.
                    re.ExceptionItem.Calendar.RecurrenceType = RecurrenceType.PELDEBEXRecurrenceException;
                    re.ExceptionItem.Calendar.OriginalDate = rdoException.OriginalDate.ToUniversalTime();
                }
                result.RecurrenceExceptions.Add(re);
            }
            return result;
        }

        /// <summary>
        /// Passes the Outlook day mask through unchanged as a DayOfWeek value. The only special
        /// case is a mask of 0, which is replaced by the fixed value 127.
        /// </summary>
        private static DayOfWeek GetDayOfWeek(int dayOfWeekMask)
        {
            switch (dayOfWeekMask)
            {
                case 0:
                    return (DayOfWeek)127;
                default:
                    return (DayOfWeek)dayOfWeekMask;
            }
        }

        /// <summary>
        /// Maps Outlook's Instance number: 0 becomes Last and 1 to 5 become First to Fifth. Any
        /// other value throws, which aborts GetRecurrence and with it the whole conversion of the
        /// item. SetRDOAppointment relies on Last to choose the non-Nth pattern type when writing
        /// back.
        /// </summary>
        private static WeekOfMonth GetWeekOfMonth(int instance)
        {
            switch (instance)
            {
                case 0:
                    return WeekOfMonth.Last;
                case 1:
                    return WeekOfMonth.First;
                case 2:
                    return WeekOfMonth.Second;
                case 3:
                    return WeekOfMonth.Third;
                case 4:
                    return WeekOfMonth.Fourth;
                case 5:
                    return WeekOfMonth.Fifth;
                default:
                    throw new ArgumentOutOfRangeException("instance");
            }
        }

        /// <summary>
        /// Maps how the series ends. rdoNeverEnd becomes NoEndDate, rdoEnd becomes OccurrencesCount
        /// and rdoEndAfterDate becomes DateEnd. Any other kind throws and aborts the conversion.
        /// </summary>
        private static RecurrenceRange GetRange(rdoRecurrenceEndKind patternEndKind)
        {
            switch (patternEndKind)
            {
                case rdoRecurrenceEndKind.rdoNeverEnd:
                    return RecurrenceRange.NoEndDate;
                case rdoRecurrenceEndKind.rdoEnd:
                    return RecurrenceRange.OccurrencesCount;
                case rdoRecurrenceEndKind.rdoEndAfterDate:
                    return RecurrenceRange.DateEnd;
                default:
                    throw new ArgumentOutOfRangeException("patternEndKind");
            }
        }

        /// <summary>
        /// Both monthly kinds collapse to Monthly and both yearly kinds to Yearly. The Nth
        /// distinction then survives only in WeekOfMonth, from which SetRDOAppointment picks the
        /// Outlook type again. Any other kind throws.
        /// </summary>
        private static RecurrenceFrequency GetRecurrenceType(rdoRecurrenceType recurrenceType)
        {
            switch (recurrenceType)
            {
                case rdoRecurrenceType.olRecursDaily:
                    return RecurrenceFrequency.Daily;
                case rdoRecurrenceType.olRecursWeekly:
                    return RecurrenceFrequency.Weekly;
                case rdoRecurrenceType.olRecursMonthly:
                case rdoRecurrenceType.olRecursMonthNth:
                    return RecurrenceFrequency.Monthly;
                case rdoRecurrenceType.olRecursYearly:
                case rdoRecurrenceType.olRecursYearNth:
                    return RecurrenceFrequency.Yearly;
                default:
                    throw new ArgumentOutOfRangeException("recurrenceType");
            }
        }

        /// <summary>
        /// Re-reads the Outlook item and copies its fields onto the stored calendarLong while
        /// keeping the stored ids. It merges recurrence exceptions with the stored ones by date,
        /// refreshes the header and saves through CommonLib. The appointment must not be null,
        /// because the result of GetCalendarItemLong is used without a check.
        /// </summary>
        internal static CalendarLong UpdateCalendarItemLong(RDOAppointmentItem rdoAppointmentItem, CalendarLong calendarLong, CalendarHeaderLong calendarHeader)
        {
            var calendarLongFromOutlook = GetCalendarItemLong(rdoAppointmentItem, true);
            calendarLong.Calendar.Subject = calendarLongFromOutlook.Calendar.Subject;
            calendarLong.Calendar.Location = calendarLongFromOutlook.Calendar.Location;
            calendarLong.Calendar.StartTime = calendarLongFromOutlook.Calendar.StartTime;
            calendarLong.Calendar.EndTime = calendarLongFromOutlook.Calendar.EndTime;
            calendarLong.Calendar.CalendarType = calendarLongFromOutlook.Calendar.CalendarType;
            calendarLong.Calendar.RecurrenceType = calendarLongFromOutlook.Calendar.RecurrenceType;
            calendarLong.Calendar.Organizer = calendarLongFromOutlook.Calendar.Organizer;
            calendarLong.Calendar.AllDay = calendarLongFromOutlook.Calendar.AllDay;
            calendarLong.Calendar.VisualLabelId = calendarLongFromOutlook.Calendar.VisualLabelId;
            calendarLong.Calendar.VisualStatusId = calendarLongFromOutlook.Calendar.VisualStatusId;
            calendarLong.Calendar.IsPrivate = calendarLongFromOutlook.Calendar.IsPrivate;
            calendarLong.Calendar.Participants = calendarLongFromOutlook.Calendar.Participants;

            // Relations built from Outlook carry no calendar id, so each one is pointed at the
            // stored calendar's Id before saving.
            calendarLong.ItemRelations = calendarLongFromOutlook.ItemRelations;
            if (calendarLong.ItemRelations != null)
            {
                foreach (ItemRelation itemRelation in calendarLong.ItemRelations)
                {
                    itemRelation.RightId = calendarLong.Calendar.Id;
                }
            }

            // The body file and its upload arguments are replaced only when Outlook produced a
            // body. Otherwise the stored ones stay.
            if (calendarLongFromOutlook.TempLoc != null)
            {
                calendarLong.TempLoc = calendarLongFromOutlook.TempLoc;
                calendarLong.FileUploadArgs = calendarLongFromOutlook.FileUploadArgs;
            }

            if (calendarLongFromOutlook.Recurrence != null)
            {
                // Each Outlook exception is matched to stored exceptions with the same calendar
                // day of OriginalDate, so times are ignored; 09:00 and 14:00 on one day match. A
                // deleted match reuses the stored item, tagged as deleted. A kept match takes the
                // stored Id, so the update targets the same record.
                foreach (RecurrenceException eOutlook in calendarLongFromOutlook.Recurrence.RecurrenceExceptions)
                {
                    if (calendarLong.Recurrence != null)
                    {
                        foreach (RecurrenceException eDb in calendarLong.Recurrence.RecurrenceExceptions)
                        {
                            if (eOutlook.OriginalDate.Date == eDb.OriginalDate.Date)
                            {
                                if (eOutlook.Deleted)
                                {
                                    eOutlook.ExceptionItem = eDb.ExceptionItem;
                                    eOutlook.ExceptionItem.Calendar.RecurrenceType = RecurrenceType.PELDEBEXRecurrenceExceptionDeleted;
                                }
                                else
                                {
                                    eOutlook.ExceptionItem.Calendar.Id = eDb.ExceptionItem.Calendar.Id;
                                    eOutlook.ExceptionItem.Calendar.RecurrenceType = RecurrenceType.PELDEBEXRecurrenceException;
                                }
                            }
                        }
                    }
                    // Kept exceptions have their HTML body converted to an MHT file here, whether
                    // or not a stored match was found.
                    if (eOutlook.Deleted == false)
                    {
                        if (eOutlook.ExceptionItem.HtmlBody != null)
                        {
                            eOutlook.ExceptionItem.TempLoc = MhtLib.ConvertHtmlBodyToMht(new HtmlTextItem(eOutlook.ExceptionItem.HtmlBody), Global.Global.TempPath);
                        }
                    }
                }
            }
            // The Outlook recurrence replaces the stored one. The stored RecurrenceId carries over
            // as the new Recurrence's Id, or is cleared to Guid.Empty when the item no longer
            // recurs.
            calendarLong.Recurrence = calendarLongFromOutlook.Recurrence;
            if (calendarLong.Recurrence == null)
            {
                calendarLong.Calendar.RecurrenceId = Guid.Empty;
            }
            else
            {
                calendarLong.Recurrence.Id = calendarLong.Calendar.RecurrenceId;
            }

            // Reminders are replaced by Outlook's, which hold at most one entry, and each one is
            // pointed at the stored calendar's Id.
            calendarLong.Reminders = calendarLongFromOutlook.Reminders;
            if (calendarLong.Reminders != null && calendarLong.Reminders.Count > 0)
            {
                for (int remIndex = 0; remIndex < calendarLong.Reminders.Count; remIndex++)
                {
                    calendarLong.Reminders[remIndex].CalendarId = calendarLong.Calendar.Id;
                }
            }
            if (calendarLongFromOutlook.HtmlBody != null)
            {
                calendarLong.TempLoc = MhtLib.ConvertHtmlBodyToMht(new HtmlTextItem(calendarLongFromOutlook.HtmlBody), Global.Global.TempPath);
            }

            // The header takes the entry, folder, store and global ids straight from the Outlook
            // item. LastModified and LastSync share one UtcNow value, and LastSyncExternal stores
            // Outlook's modification time in UTC.
            if (calendarHeader != null)
            {
                string guidGlobalAppointment = rdoAppointmentItem.GlobalAppointmentID;
                string outlookEntryId = rdoAppointmentItem.EntryID;
                string folderId = (rdoAppointmentItem.Parent as RDOFolder).EntryID;
                calendarHeader.OutlookEntryId = outlookEntryId;
                calendarHeader.OutlookFolderId = folderId;
                calendarHeader.GlobalAppointmentId = guidGlobalAppointment;
                calendarHeader.OutlookStoreId = rdoAppointmentItem.Store.EntryID;
                DateTime date = DateTime.UtcNow;
                calendarHeader.LastModified = date;
                calendarHeader.LastSync = date;
                calendarHeader.LastSyncExternal = rdoAppointmentItem.LastModificationTime.ToUniversalTime();
                calendarHeader.Type = SyncSourceType.Outlook;
            }
            // A null header is passed on unchanged. In that case only calendarLong has been
            // refreshed.
            return CommonLib.InstanceOf().UpdateCalendarItem(calendarLong, calendarHeader);
        }

        /// <summary>
        /// Builds a CalendarLong from an Outlook appointment, or returns null for a null
        /// appointment. getRecurrencInfo controls whether the pattern is read and RecurrenceType
        /// set. Exception items pass false, so their RecurrenceType is set by GetRecurrence
        /// instead. The method also fills reminders, status, label, times, participants, organizer,
        /// body file and item relations.
        /// </summary>
        private static CalendarLong GetCalendarItemLong(IRDOAppointmentItem rdoAppointmentItem, bool getRecurrencInfo)
        {
            if (rdoAppointmentItem == null)
            {
                return null;
            }
            // UID holds the Outlook EntryID and OutlookUID the GlobalAppointmentID. IsPrivate
            // comes from the sharing default, not from the Outlook item.
            var calendarLong = new CalendarLong
                                   {
                                       Calendar = new PELDEBEX.ServerCluster.Calendar.Calendar
                                                      {
                                                          UID = rdoAppointmentItem.EntryID,
                                                          OutlookUID = rdoAppointmentItem.GlobalAppointmentID,
                                                          IsPELDEBEXMeeting = false,
                                                          IsPrivate = CalendarSharing.instanceOf().AppointmentsPrivateByDefault
                                                      }
                                   };

            if (getRecurrencInfo)
            {
                if (rdoAppointmentItem.IsRecurring)
                {
                    calendarLong.Recurrence = GetRecurrence(rdoAppointmentItem);
                    calendarLong.Calendar.RecurrenceType = RecurrenceType.Recurrence;
                }
                else
                {
                    calendarLong.Calendar.RecurrenceType = RecurrenceType.Single;
                }
            }

            // At most one reminder is produced, always of the before-start type, with Outlook's
            // minute count.
            if (rdoAppointmentItem.ReminderSet)
            {
                calendarLong.Reminders = new Reminder[1];
                calendarLong.Reminders[0] = new Reminder()
                                                {
                                                    TimeBeforeStart = rdoAppointmentItem.ReminderMinutesBeforeStart,
                                                    ReminderType = ReminderType.ReminderBeforeStart,
                                                    Notified = false,
                                                    SourceType = ReminderSourceType.Outlook
                                                };
            }


            // A recurring series read with recurrence info takes its all-day flag from the pattern
            // duration. Every other case uses the item's AllDayEvent.
            calendarLong.Calendar.AllDay = (rdoAppointmentItem.IsRecurring && getRecurrencInfo) ? calendarLong.Recurrence.AllDay : rdoAppointmentItem.AllDayEvent;
            // A busy status other than these four leaves VisualStatusId at its default.
            switch (rdoAppointmentItem.BusyStatus)
            {
                case rdoBusyStatus.olBusy:
                    calendarLong.Calendar.VisualStatusId = (int)VisualStatus.Busy;
                    break;
                case rdoBusyStatus.olFree:
                    calendarLong.Calendar.VisualStatusId = (int)VisualStatus.Free;
                    break;
                case rdoBusyStatus.olOutOfOffice:
                    calendarLong.Calendar.VisualStatusId = (int)VisualStatus.OutOfOffice;
                    break;
                case rdoBusyStatus.olTentative:
                    calendarLong.Calendar.VisualStatusId = (int)VisualStatus.Tentative;
                    break;
            }
            calendarLong.Calendar.VisualLabelId = GetLabelId(rdoAppointmentItem.Categories);

            calendarLong.Calendar.Subject = rdoAppointmentItem.Subject;
            calendarLong.Calendar.Location = rdoAppointmentItem.Location;
            // This type is provisional. It is overwritten below from the participant count alone.
            calendarLong.Calendar.CalendarType = rdoAppointmentItem.MeetingStatus == rdoMeetingStatus.olNonMeeting ? CalendarType.Appointment : CalendarType.Meeting;
            if (getRecurrencInfo && rdoAppointmentItem.IsRecurring)
            {
                // Series times come from the pattern. The start is the pattern start and the end
                // adds Duration minutes; for example, a 09:00 start with Duration 90 ends at
                // 10:30.
                calendarLong.Calendar.StartTime = calendarLong.Recurrence.StartTime;
                calendarLong.Calendar.EndTime = calendarLong.Calendar.StartTime.AddMinutes(calendarLong.Recurrence.Duration);
            }
            else
            {
                calendarLong.Calendar.StartTime = new DateTime(rdoAppointmentItem.Start.Ticks, DateTimeKind.Local);
                calendarLong.Calendar.EndTime = new DateTime(rdoAppointmentItem.End.Ticks, DateTimeKind.Local);
            }
            // Replaced further down by the current UTC time.
            calendarLong.Calendar.CreatedOn = new DateTime(rdoAppointmentItem.CreationTime.Ticks, DateTimeKind.Local);

            var participants = new List<Participant>();

            // Recipients are read only for meetings, so a plain appointment ends up with an empty
            // participant array rather than null.
            if (rdoAppointmentItem.MeetingStatus != rdoMeetingStatus.olNonMeeting)
            {
                foreach (RDORecipient recipient in rdoAppointmentItem.Recipients)
                {
                    var participant = new Participant();
                    participant.Email = recipient.Address;
                    participant.Name = recipient.Name;
                    // No response and not responded both mean no answer yet, organized and
                    // accepted both count as accepted; any code not listed leaves the participant
                    // status at its default.
                    if (recipient.MeetingResponseStatus == (int)rdoResponseStatus.olResponseTentative)
                        participant.Status = ParticipantStatus.Tentative;
                    else if (recipient.MeetingResponseStatus == (int)rdoResponseStatus.olResponseNone || recipient.MeetingResponseStatus == (int)rdoResponseStatus.olResponseNotResponded)
                        participant.Status = ParticipantStatus.NeedsAction;
                    else if (recipient.MeetingResponseStatus == (int)rdoResponseStatus.olResponseAccepted || recipient.MeetingResponseStatus == (int)rdoResponseStatus.olResponseOrganized)
                        participant.Status = ParticipantStatus.Accepted;
                    else if (recipient.MeetingResponseStatus == (int)rdoResponseStatus.olResponseDeclined)
                        participant.Status = ParticipantStatus.Declined;
                    else if (recipient.MeetingResponseStatus == (int)rdoResponseStatus.olResponseNotResponded)
                        participant.Status = ParticipantStatus.NeedsAction;
                    participants.Add(participant);
                }
            }
            string address = rdoAppointmentItem.SenderEmailAddress ?? string.Empty;
            if (!string.IsNullOrEmpty(address))
            {
                if (address.IndexOf("@") > -1)
                    calendarLong.Calendar.Organizer = rdoAppointmentItem.SenderEmailAddress;
                else
                    calendarLong.Calendar.Organizer = rdoAppointmentItem.Organizer;
            }
            else
            {
                calendarLong.Calendar.Organizer = rdoAppointmentItem.Organizer;
            }

            calendarLong.Calendar.Participants = participants.ToArray();

            // olMeeting and olMeetingReceived both map to Accepted. Any other status leaves
            // MeetingStatus at its default.
            if (rdoAppointmentItem.MeetingStatus == rdoMeetingStatus.olMeeting)
                calendarLong.Calendar.MeetingStatus = MeetingStatus.Accepted;
            else if (rdoAppointmentItem.MeetingStatus == rdoMeetingStatus.olMeetingCanceled)
                calendarLong.Calendar.MeetingStatus = MeetingStatus.Canceled;
            else if (rdoAppointmentItem.MeetingStatus == rdoMeetingStatus.olMeetingReceived)
                calendarLong.Calendar.MeetingStatus = MeetingStatus.Accepted;
            else if (rdoAppointmentItem.MeetingStatus == rdoMeetingStatus.olNonMeeting)
                calendarLong.Calendar.MeetingStatus = MeetingStatus.NoMeeting;

            // The final type depends only on whether any participants were collected. A meeting
            // with no recipients is therefore stored as an appointment.
            if ((calendarLong.Calendar.Participants != null) && (calendarLong.Calendar.Participants.Length > 0))
                calendarLong.Calendar.CalendarType = CalendarType.Meeting;
            else
                calendarLong.Calendar.CalendarType = CalendarType.Appointment;


            // The HTML body is written to an MHT file in the temp path. That file then drives the
            // creation of upload arguments for the logged-in user.
            calendarLong.HtmlBody = rdoAppointmentItem.HTMLBody;

            if (calendarLong.HtmlBody != null)
            {
                calendarLong.TempLoc = MhtLib.ConvertHtmlBodyToMht(new HtmlTextItem(calendarLong.HtmlBody), Global.Global.TempPath);
            }
            // The logged-in user's entity is looked up by user name. It serves as the uploader
            // here and as the first relation below.
            EntityBase loginUser = CommonDB.GetEntityFromEmailAddress(Global.Global.LoginUserId, Global.Global.LoginUserName);

            if (calendarLong.TempLoc != null)
            {
                FileUploadArgs fileUploadArgs = new FileUploadArgs(
                       loginUser,
                       BinaryFileUploadType.Calendar,
                       calendarLong.TempLoc);
                calendarLong.FileUploadArgs = fileUploadArgs;
            }
            calendarLong.Calendar.CreatorId = Global.Global.LoginUserId;
            calendarLong.Calendar.OwnerId = Global.Global.LoginUserId;
            calendarLong.Calendar.CreatedOn = DateTime.UtcNow;
            calendarLong.Calendar.IsPELDEBEXMeeting = false;

            // Only exception items tagged as plain exceptions get creator, owner and creation
            // time. Upload arguments and a relation to the logged-in user are added only when the
            // exception has an HTML body.
            if (calendarLong.Recurrence != null)
            {
                foreach (RecurrenceException re in calendarLong.Recurrence.RecurrenceExceptions)
                {
                    if (re.ExceptionItem != null)
                    {
                        if (re.ExceptionItem.Calendar.RecurrenceType == RecurrenceType.PELDEBEXRecurrenceException)
                        {
                            re.ExceptionItem.Calendar.CreatorId = Global.Global.LoginUserId;
                            re.ExceptionItem.Calendar.OwnerId = Global.Global.LoginUserId;
                            re.ExceptionItem.Calendar.CreatedOn = DateTime.UtcNow;
                            if (re.ExceptionItem.HtmlBody != null)
                            {
                                re.ExceptionItem.TempLoc = MhtLib.ConvertHtmlBodyToMht(new HtmlTextItem(re.ExceptionItem.HtmlBody), Global.Global.TempPath);
                                if (re.ExceptionItem.TempLoc != null)
                                {
                                    var fileUploadArgs = new FileUploadArgs(
                                            loginUser,
                                            BinaryFileUploadType.Calendar,
                                            re.ExceptionItem.TempLoc);
                                    re.ExceptionItem.FileUploadArgs = fileUploadArgs;
                                }
                                var entityRelation = new ItemRelation(loginUser.EntityType, loginUser.Id, ItemType.Calendar, Guid.Empty);
                                re.ExceptionItem.ItemRelations = new[] { entityRelation };
                            }
                        }
                    }
                }
            }

            // The relation list always starts with the logged-in user. Each participant whose
            // email resolves to some other entity adds one relation; unresolved addresses add
            // none.
            loginUser = CommonDB.GetEntityFromEmailAddress(Global.Global.LoginUserId, Global.Global.LoginUserName);
            var relations = new List<ItemRelation>();
            var relation = new ItemRelation(loginUser.EntityType, loginUser.Id, ItemType.Calendar, Guid.Empty);
            relations.Add(relation);
            foreach (Participant p in calendarLong.Calendar.Participants)
            {
                EntityBase entity = CommonDB.GetEntityFromEmailAddress(Global.Global.LoginUserId, p.Email);
                if ((entity != null) && (entity != loginUser))
                {
                    var relationEntity = new ItemRelation(entity.EntityType, entity.Id, ItemType.Calendar, Guid.Empty);
                    relations.Add(relationEntity);
                }
            }

            calendarLong.ItemRelations = relations.ToArray();
            return calendarLong;
        }

        /// <summary>
        /// Returns the id of the first category, in the order they are listed, whose name matches a
        /// known label ignoring case. Returns an empty id when there are no categories, no match,
        /// or the lookup fails. Names are split on commas and trimmed, so "Home, Work" holds "Work".
        /// </summary>
        private static Guid GetLabelId(string categoryNames)
        {
            var result = Guid.Empty;
            if (string.IsNullOrEmpty(categoryNames))
                return result;
            try
            {
                var categories = categoryNames.Split(',');
                foreach (var category in categories)
                {
                    foreach (var peldebexLabel in Labels)
                    {
                        if (peldebexLabel.Name.ToLower() == category.Trim().ToLower())
                        {
                            result = peldebexLabel.Id;
                            break;
                        }
                    }
                    if (result != Guid.Empty)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Creates a new appointment in the folder and fills and saves it through
        /// SetRDOAppointment. It then copies the new item's Outlook ids into the header and stores
        /// the header through CalendarDB. The ids are read only after the save inside
        /// SetRDOAppointment.
        /// </summary>
        internal static void AddRDOAppointmentItem(RDOFolder rdoFolder, CalendarLong calendarLong, CalendarHeaderLong calendarHeader)
        {
            string entryID;
            string guidGlobalAppointment = string.Empty;
            RDOAppointmentItem appointmentItem = null;

            appointmentItem = (RDOAppointmentItem)rdoFolder.Items.Add(rdoItemType.olAppointmentItem);
            SetRDOAppointment(ref appointmentItem, calendarLong);
            guidGlobalAppointment = appointmentItem.GlobalAppointmentID;
            entryID = appointmentItem.EntryID;
            string folderId = rdoFolder.EntryID;

            if (calendarHeader != null)
            {
                calendarHeader.OutlookEntryId = entryID;
                calendarHeader.OutlookFolderId = folderId;
                calendarHeader.OutlookStoreId = rdoFolder.StoreID;
                calendarHeader.GlobalAppointmentId = guidGlobalAppointment;
                calendarHeader.IsDeleted = false;
                // LastSync is set to the header's own LastModified, not the current time.
                calendarHeader.LastSync = calendarHeader.LastModified;
                calendarHeader.LastSyncExternal = appointmentItem.LastModificationTime.ToUniversalTime();
                calendarHeader.Type = SyncSourceType.Outlook;
            }
            ServerProvider.Server.CalendarDB.UpdateCalendarItemHeader(calendarHeader);
        }

        /// <summary>
        /// Checks whether an address appears in the user's list, ignoring case through ToLower on
        /// both sides. A null or empty address returns false without looking at the list.
        /// </summary>
        static bool IsInOwnerEmailAddresses(string emailAddress, IEnumerable<string> userEmailAddresses)
        {
            if (string.IsNullOrEmpty(emailAddress))
            {
                return false;
            }
            foreach (string userEmailAddress in userEmailAddresses)
            {
                if (userEmailAddress.ToLower() == emailAddress.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a stored calendar item back into its existing Outlook appointment, found by entry
        /// id and store id. Nothing happens when either argument is null, the entry id is empty, or
        /// the lookup is not an appointment. Any exception is logged and swallowed, and the header
        /// is then left unsaved.
        /// </summary>
        internal static void UpdateRDOAppointmentItem(CalendarLong calendarLong, CalendarHeaderLong calendarHeader)
        {
            if ((calendarLong == null) || (calendarHeader == null))
                return;

            if (string.IsNullOrEmpty(calendarHeader.OutlookEntryId))
            {
            }
            else
            {
                try
                {
                    RDOAppointmentItem rdoItem = OutlookObj.RdoSession.GetMessageFromID(calendarHeader.OutlookEntryId, calendarHeader.OutlookStoreId) as RDOAppointmentItem;
                    if (rdoItem == null)
                        return;
                    SetRDOAppointment(ref rdoItem, calendarLong);
                    // The header ids are refreshed from the saved item, and its folder id comes
                    // from the item's parent folder.
                    calendarHeader.OutlookStoreId = rdoItem.Store.EntryID;
                    calendarHeader.OutlookEntryId = rdoItem.EntryID;
                    calendarHeader.OutlookFolderId = ((RDOFolder)rdoItem.Parent).EntryID;
                    calendarHeader.GlobalAppointmentId = rdoItem.GlobalAppointmentID;
                    calendarHeader.IsDeleted = false;
                    calendarHeader.LastSync = calendarHeader.LastModified;
                    calendarHeader.LastSyncExternal = rdoItem.LastModificationTime.ToUniversalTime();
                    calendarHeader.Type = SyncSourceType.Outlook;
                    ServerProvider.Server.CalendarDB.UpdateCalendarItemHeader(calendarHeader);
                }
                catch (Exception e)
                {
                    m_logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Copies the model onto the RDO appointment and saves it. Basic fields, body, category and
        /// busy status come first, then the recurrence pattern with its exceptions, the reminder
        /// and the meeting data, and finally Save. Each changed occurrence is saved on its own
        /// before the series itself.
        /// </summary>
        private static void SetRDOAppointment(ref RDOAppointmentItem rdoItem, CalendarLong calendarLong)
        {
            rdoItem.AllDayEvent = calendarLong.Calendar.AllDay;
            rdoItem.Subject = calendarLong.Calendar.Subject;
            rdoItem.Location = calendarLong.Calendar.Location;
            // ToLocalTime leaves Local-kind values as they are and converts UTC or Unspecified
            // values from UTC. Times read by GetCalendarItemLong are Local and so keep their clock
            // time.
            rdoItem.Start = calendarLong.Calendar.StartTime.ToLocalTime();
            rdoItem.End = calendarLong.Calendar.EndTime.ToLocalTime();

            string tempLoc;
            // The body is replaced only when a temp MHT file exists. The file is converted back to
            // an HTML file, whose text becomes HTMLBody.
            if (calendarLong.TempLoc != null)
            {
                tempLoc = MhtLib.ConvertMhtToHtml(calendarLong.TempLoc, Global.Global.TempPath);
                rdoItem.HTMLBody = System.IO.File.ReadAllText(tempLoc);
            }
            // GetCategory throws when the read fails, which stops this method before Save.
            // UpdateRDOAppointmentItem catches and logs that; AddRDOAppointmentItem lets it
            // propagate.
            rdoItem.Categories = GetCategory(calendarLong.Calendar.VisualLabelId);
            switch (calendarLong.Calendar.VisualStatusId)
            {
                case (int)VisualStatus.Free:
                    rdoItem.BusyStatus = rdoBusyStatus.olFree;
                    break;
                case (int)VisualStatus.Tentative:
                    rdoItem.BusyStatus = rdoBusyStatus.olTentative;
                    break;
                case (int)VisualStatus.Busy:
                    rdoItem.BusyStatus = rdoBusyStatus.olBusy;
                    break;
                case (int)VisualStatus.OutOfOffice:
                    rdoItem.BusyStatus = rdoBusyStatus.olOutOfOffice;
                    break;
            }

            if (calendarLong.Recurrence != null)
            {
                RDORecurrencePattern recPattern = rdoItem.GetRecurrencePattern();
                recPattern.StartTime = calendarLong.Recurrence.StartTime.ToLocalTime();
                if (calendarLong.Recurrence.RecurrenceFrequency == RecurrenceFrequency.Daily)
                {
                    recPattern.RecurrenceType = rdoRecurrenceType.olRecursDaily;
                    recPattern.DayOfWeekMask = (int)calendarLong.Recurrence.DayOfWeek;
                }
                else if (calendarLong.Recurrence.RecurrenceFrequency == RecurrenceFrequency.Weekly)
                {
                    recPattern.RecurrenceType = rdoRecurrenceType.olRecursWeekly;
                    recPattern.DayOfWeekMask = (int)calendarLong.Recurrence.DayOfWeek;
                }
                else if (calendarLong.Recurrence.RecurrenceFrequency == RecurrenceFrequency.Monthly)
                {
                    // A WeekOfMonth of Last selects the day-of-month form. Any other value selects
                    // the Nth form, with Instance set to the WeekOfMonth value cast to int. This
                    // mirrors GetWeekOfMonth, which maps Instance 0 to Last.
                    recPattern.RecurrenceType = calendarLong.Recurrence.WeekOfMonth == WeekOfMonth.Last ? rdoRecurrenceType.olRecursMonthly : rdoRecurrenceType.olRecursMonthNth;
                    recPattern.DayOfMonth = Convert.ToInt32(calendarLong.Recurrence.DayOfMonth);
                    recPattern.DayOfWeekMask = (int)calendarLong.Recurrence.DayOfWeek;
                    if (calendarLong.Recurrence.WeekOfMonth != WeekOfMonth.Last)
                        recPattern.Instance = (int)calendarLong.Recurrence.WeekOfMonth;
                }
                else if (calendarLong.Recurrence.RecurrenceFrequency == RecurrenceFrequency.Yearly)
                {
                    // Same choice as the monthly case, with MonthOfYear also written.
                    recPattern.RecurrenceType = (calendarLong.Recurrence.WeekOfMonth == WeekOfMonth.Last) ? rdoRecurrenceType.olRecursYearly : rdoRecurrenceType.olRecursYearNth;
                    recPattern.DayOfMonth = Convert.ToInt32(calendarLong.Recurrence.DayOfMonth);
                    recPattern.DayOfWeekMask = (int)calendarLong.Recurrence.DayOfWeek;
                    recPattern.MonthOfYear = calendarLong.Recurrence.MonthOfYear;
                    if (calendarLong.Recurrence.WeekOfMonth != WeekOfMonth.Last)
                        recPattern.Instance = (int)calendarLong.Recurrence.WeekOfMonth;
                }
                else if (calendarLong.Recurrence.RecurrenceFrequency == RecurrenceFrequency.Weekday || calendarLong.Recurrence.RecurrenceFrequency == RecurrenceFrequency.Custom)
                {

                }

                // The range decides which end field is written. NoEndDate sets NoEndDate, DateEnd
                // sets EndTime in local time, and OccurrencesCount sets Occurrences.
                if (calendarLong.Recurrence.Range == RecurrenceRange.NoEndDate)
                {
                    recPattern.NoEndDate = true;
                }
                else if (calendarLong.Recurrence.Range == RecurrenceRange.DateEnd)
                {
                    recPattern.EndTime = calendarLong.Recurrence.EndTime.ToLocalTime();
                }
                else if (calendarLong.Recurrence.Range == RecurrenceRange.OccurrencesCount)
                {
                    recPattern.Occurrences = Convert.ToInt32(calendarLong.Recurrence.OccurrenceCount);
                }

                recPattern.Interval = calendarLong.Recurrence.Periodicity;

                // Each exception is located by its OriginalDate, and dates with no occurrence are
                // skipped. Deleted exceptions are hard-deleted. Kept ones get their subject,
                // location, times, all-day flag and optional body copied, so they need a non-null
                // ExceptionItem.
                foreach (RecurrenceException re in calendarLong.Recurrence.RecurrenceExceptions)
                {
                    IRDOAppointmentItem occurence = recPattern.GetOccurence(re.OriginalDate) as IRDOAppointmentItem;
                    if (occurence == null)
                        continue;
                    if (re.Deleted)
                    {
                        occurence.Delete(rdoDeleteFlags.dfHardDelete);
                    }
                    else
                    {
                        occurence.AllDayEvent = re.ExceptionItem.Calendar.AllDay;
                        occurence.Subject = re.ExceptionItem.Calendar.Subject;
                        occurence.Location = re.ExceptionItem.Calendar.Location;
                        occurence.Start = re.ExceptionItem.Calendar.StartTime.ToLocalTime();
                        occurence.End = re.ExceptionItem.Calendar.EndTime.ToLocalTime();
                        if (re.ExceptionItem.TempLoc != null)
                        {
                            tempLoc = MhtLib.ConvertMhtToHtml(re.ExceptionItem.TempLoc, Global.Global.TempPath);
                            occurence.HTMLBody = System.IO.File.ReadAllText(tempLoc);
                        }
                        occurence.Save();
                    }
                }
            }
            // The reminder is cleared first and then set from the first before-start reminder
            // only. Later reminders are ignored, and having none leaves the reminder off.
            rdoItem.ReminderSet = false;

            if (calendarLong.Reminders != null && calendarLong.Reminders.Count > 0)
            {
                for (int remIndex = 0; remIndex < calendarLong.Reminders.Count; remIndex++)
                {
                    if (calendarLong.Reminders[remIndex].ReminderType == ReminderType.ReminderBeforeStart)
                    {
                        rdoItem.ReminderSet = true;
                        rdoItem.ReminderMinutesBeforeStart = Convert.ToInt32(calendarLong.Reminders[remIndex].TimeBeforeStart);
                        break;
                    }
                }
            }
            // If the organizer is one of the current user's addresses, the item becomes an
            // organized meeting and its recipients are rebuilt from the participants. Otherwise it
            // becomes a received meeting whose response is Declined only when the model says so,
            // and Accepted in every other case.
            if (calendarLong.Calendar.CalendarType == CalendarType.Meeting)
            {
                IList<string> emailAddressess = new List<string>();
                EmailAddressItem[] ownerEmailAddresses = UserDB.CurrentUserAddressList();
                foreach (EmailAddressItem eAdd in ownerEmailAddresses)
                {
                    emailAddressess.Add(eAdd.Address);
                }

                if (IsInOwnerEmailAddresses(calendarLong.Calendar.Organizer, emailAddressess))
                {
                    rdoItem.MeetingStatus = rdoMeetingStatus.olMeeting;
                    rdoItem.Fields["http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8229000B"] = true;
                    rdoItem.Fields["http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82180003"] = rdoResponseStatus.olResponseOrganized;
                    // Clearing first makes the recipient list match the participant list exactly,
                    // so repeated syncs do not accumulate duplicates. Each added recipient gets
                    // Type 1 before all are resolved.
                    rdoItem.Recipients.Clear();
                    foreach (Participant par in calendarLong.Calendar.Participants)
                    {
                        RDORecipient recipient = rdoItem.Recipients.Add(par.Email);
                        recipient.Type = 1;
                    }
                    rdoItem.Recipients.ResolveAll(false);
                }
                else
                {
                    rdoItem.MeetingStatus = rdoMeetingStatus.olMeetingReceived;
                    rdoItem.Fields["http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8229000B"] = true;
                    rdoItem.Fields["http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82180003"] = calendarLong.Calendar.MeetingStatus == MeetingStatus.Declined ? rdoResponseStatus.olResponseDeclined : rdoResponseStatus.olResponseAccepted;
                }
            }

            rdoItem.Save();
        }

        /// <summary>
        /// Returns the name of the category with this id, or an empty string when it is not found,
        /// which clears the item's categories. A failed read is logged and raised, so the item's
        /// categories are kept.
        /// </summary>
        private static string GetCategory(Guid categoryId)
        {
            var returnVal = string.Empty;
            try
            {
                CalendarCategory category = ServerProvider.Server.CalendarCategoryDB.Read(categoryId);
                if (category != null)
                    returnVal = category.Name;
            }
            catch (Exception ex)
            {
                m_logger.Error(String.Format("Failed to read calendar category '{0}'!", categoryId), ex);
                throw new ApplicationException("Failed to read calendar category!", ex);
            }
            return returnVal;
        }

        /// <summary>
        /// Loads every calendar category into the Labels cache. If the read fails the cache is
        /// reset to empty without logging, and label lookups then return Guid.Empty.
        /// </summary>
        internal static void Init()
        {
            try
            {
                Labels = ServerProvider.Server.CalendarCategoryDB.ReadAll();
            }
            catch
            {
                Labels = new List<CalendarCategory>();
            }
        }
    }
}
