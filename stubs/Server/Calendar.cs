// Stand-in for the CRM server's calendar services (CalendarDB, CalendarCategoryDB), the client's
// calendar library (Calendar.Main.CommonLib) and its calendar sharing settings, over the in-memory store (see README).
namespace PELDEBEX.Client.Access.Proxy
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using PELDEBEX.ServerCluster.Calendar;
    using PELDEBEX.ServerCluster.Common;

    public class CalendarDB
    {
        private static ServerStore S
        {
            get { return ServerProvider.Store; }
        }

        // The whole item; TempLoc is a new temp copy of the stored body MHT, or null.
        public CalendarLong Read(Guid id, bool full)
        {
            CalendarRecord record;
            return S.Calendars.TryGetValue(id, out record) ? ReadRecord(record) : null;
        }

        // The server item whose Outlook copy was deleted: soft-deleted together with its sync
        // header, so it is not offered to the sync again.
        public void DeleteSyncedItem(Guid id)
        {
            if (!S.Calendars[id].Deleted)
            {
                Delete(id);
            }
            S.CalendarHeaders.Delete(new CalendarHeaderLong() { Id = id });
        }

        // Seeding: deletes the item on the server (soft); its sync header stays and reports it deleted.
        public void Delete(Guid id)
        {
            CalendarRecord record = S.Calendars[id];
            record.Deleted = true;
            record.Item.Calendar.ModifiedOn = S.Now();
            record.LastModified = record.Item.Calendar.ModifiedOn;
        }

        // The item whose stored header has that Outlook entry id or global appointment id.
        public CalendarLong GetItemBySyncIds(string outlookEntryId, string globalAppointmentId)
        {
            CalendarHeaderLong header = S.CalendarHeaders.All.FirstOrDefault(h =>
                (!string.IsNullOrEmpty(outlookEntryId) && h.OutlookEntryId == outlookEntryId) ||
                (!string.IsNullOrEmpty(globalAppointmentId) && h.GlobalAppointmentId == globalAppointmentId));
            return header == null ? null : Read(header.Id, true);
        }

        public IList<CalendarHeaderLong> LoadAllCalendarItemHeaders()
        {
            return S.Calendars.Keys.Select(id => View(id, true)).Where(h => h != null).ToList();
        }

        public CalendarHeaderLong GetCalendarItemHeader(Guid id)
        {
            return View(id, false);
        }

        public void UpdateCalendarItemHeader(CalendarHeaderLong header)
        {
            if (header != null)
            {
                S.CalendarHeaders.Save(header);
            }
        }

        public void DeleteCalendarItemHeader(CalendarHeaderLong header)
        {
            S.CalendarHeaders.Delete(header);
        }

        // Stores a new or changed item (CommonLib). A header passed with it is stored as given, and
        // its LastModified is what the item's header reports from then on.
        internal CalendarLong Save(CalendarLong item, CalendarHeaderLong header, bool isNew)
        {
            CalendarRecord record;
            if (isNew)
            {
                item.Calendar.Id = Guid.NewGuid();
                if (item.ItemNew == null)
                {
                    item.ItemNew = new ItemNew(ServerStore.LoginUserId, ItemType.Calendar, item.Calendar.Id, ItemDirection.Outgoing, true, false);
                }
                item.ItemNew.ItemId = item.Calendar.Id;
                record = new CalendarRecord();
            }
            else
            {
                record = S.Calendars[item.Calendar.Id];
            }

            CalendarLong stored = Copy.Deep(item);
            GiveIds(stored);
            record.Bodies = Parts(stored).Select(TakeBody).ToList();
            stored.Calendar.ModifiedOn = S.Now();
            record.Item = stored;
            record.LastModified = stored.Calendar.ModifiedOn;
            S.Calendars[stored.Calendar.Id] = record;
            if (header != null)
            {
                header.Id = stored.Calendar.Id;
                S.CalendarHeaders.Save(header);
                record.LastModified = header.LastModified;
            }
            return ReadRecord(record);
        }

        private static CalendarLong ReadRecord(CalendarRecord record)
        {
            CalendarLong copy = Copy.Deep(record.Item);
            int index = 0;
            foreach (CalendarLong part in Parts(copy))
            {
                byte[] body = record.Bodies[index++];
                part.TempLoc = body == null ? null : ServerStore.WriteTempFile(body, ".mht");
            }
            return copy;
        }

        // The item and its exception items.
        private static IEnumerable<CalendarLong> Parts(CalendarLong item)
        {
            yield return item;
            if (item.Recurrence != null)
            {
                foreach (RecurrenceException exception in item.Recurrence.RecurrenceExceptions)
                {
                    if (exception.ExceptionItem != null)
                    {
                        yield return exception.ExceptionItem;
                    }
                }
            }
        }

        // The bytes of the part's body file (TempLoc, else the upload file), which is not kept by path.
        private static byte[] TakeBody(CalendarLong part)
        {
            string path = File.Exists(part.TempLoc) ? part.TempLoc
                : part.FileUploadArgs != null && File.Exists(part.FileUploadArgs.FilePath) ? part.FileUploadArgs.FilePath
                : null;
            part.TempLoc = null;
            return path == null ? null : File.ReadAllBytes(path);
        }

        // Server ids of the series, its exception items, reminders and relations.
        private static void GiveIds(CalendarLong item)
        {
            Guid id = item.Calendar.Id;
            if (item.Recurrence == null)
            {
                item.Calendar.RecurrenceId = Guid.Empty;
            }
            else
            {
                if (item.Recurrence.Id == Guid.Empty)
                {
                    item.Recurrence.Id = Guid.NewGuid();
                }
                item.Calendar.RecurrenceId = item.Recurrence.Id;
                // A deleted occurrence is kept as an exception record of its own, so it has an id.
                foreach (RecurrenceException exception in item.Recurrence.RecurrenceExceptions.Where(e => e.Deleted && e.ExceptionItem == null))
                {
                    exception.ExceptionItem = new CalendarLong() { Calendar = new PELDEBEX.ServerCluster.Calendar.Calendar() { RecurrenceType = RecurrenceType.PELDEBEXRecurrenceExceptionDeleted, OriginalDate = exception.OriginalDate.ToUniversalTime() } };
                }
                foreach (CalendarLong exceptionItem in Parts(item).Skip(1))
                {
                    if (exceptionItem.Calendar.Id == Guid.Empty)
                    {
                        exceptionItem.Calendar.Id = Guid.NewGuid();
                    }
                    exceptionItem.Calendar.RecurrenceId = item.Recurrence.Id;
                }
            }
            foreach (Reminder reminder in item.Reminders ?? new Reminder[0])
            {
                reminder.CalendarId = id;
            }
            foreach (ItemRelation relation in item.ItemRelations ?? new ItemRelation[0])
            {
                relation.RightId = id;
            }
        }

        private static CalendarHeaderLong View(Guid id, bool listing)
        {
            CalendarRecord record;
            S.Calendars.TryGetValue(id, out record);
            CalendarHeaderLong header = S.CalendarHeaders.Get(id, listing && record != null && !record.Deleted);
            if (header != null && record != null)
            {
                if (header.GlobalAppointmentId == null)
                {
                    header.GlobalAppointmentId = string.Empty;
                }
                header.LastModified = record.LastModified;
                header.IsDeleted = record.Deleted;
                if (header.UserId == Guid.Empty)
                {
                    header.UserId = ServerStore.LoginUserId;
                }
                // As CalendarSync builds the Outlook side: the global id, and "Subject|<UTC start date ticks>".
                header.Keys = new List<string>();
                if (!string.IsNullOrEmpty(header.GlobalAppointmentId))
                {
                    header.Keys.Add(header.GlobalAppointmentId.Trim());
                }
                string subject = record.Item.Calendar.Subject;
                if (!string.IsNullOrEmpty(subject))
                {
                    header.Keys.Add(string.Format("{0}|{1}", subject.Trim(), record.Item.Calendar.StartTime.ToUniversalTime().Date.Ticks));
                }
            }
            return header;
        }
    }

    public class CalendarCategoryDB
    {
        private static ServerStore S
        {
            get { return ServerProvider.Store; }
        }

        public CalendarCategory Read(Guid id)
        {
            CalendarCategory label;
            return S.Labels.TryGetValue(id, out label) ? Copy.Deep(label) : null;
        }

        public IList<CalendarCategory> ReadAll()
        {
            return S.Labels.Values.Select(l => Copy.Deep(l)).ToList();
        }

        // Seeding: adds a calendar label and returns its id.
        public Guid Insert(string name)
        {
            CalendarCategory label = new CalendarCategory() { Id = Guid.NewGuid(), Name = name };
            S.Labels[label.Id] = label;
            return label.Id;
        }
    }
}

namespace PELDEBEX.Client.Calendar.Main
{
    using PELDEBEX.Client.Access.Proxy;
    using PELDEBEX.ServerCluster.Calendar;

    public class CommonLib
    {
        private static readonly CommonLib m_instance = new CommonLib();

        public static CommonLib InstanceOf()
        {
            return m_instance;
        }

        // Gives the item (and the header) a new id, stores both and returns the stored item.
        public CalendarLong InsertCalendarItem(CalendarLong calendarLong, CalendarHeaderLong calendarHeader)
        {
            return ServerProvider.Server.CalendarDB.Save(calendarLong, calendarHeader, true);
        }

        // Stores the changed item under its id; the header is stored when not null.
        public CalendarLong UpdateCalendarItem(CalendarLong calendarLong, CalendarHeaderLong calendarHeader)
        {
            return ServerProvider.Server.CalendarDB.Save(calendarLong, calendarHeader, false);
        }
    }
}

namespace PELDEBEX.Client.Config
{
    public class CalendarSharing
    {
        private static readonly CalendarSharing m_instance = new CalendarSharing();

        public static CalendarSharing instanceOf()
        {
            return m_instance;
        }

        public bool AppointmentsPrivateByDefault { get; set; }
    }
}
