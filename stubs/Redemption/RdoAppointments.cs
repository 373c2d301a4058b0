// Stand-in for the Redemption RDO library: in-memory appointments with recipients, recurrence
// patterns, occurrences and their exceptions (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Redemption
{
    internal class MemAppointmentItem : MemItem, RDOAppointmentItem
    {
        private MemRecurrencePattern m_pattern;

        public MemAppointmentItem(MemFolder folder)
            : base(folder)
        {
            GlobalAppointmentID = "040000008200E00074C5B7101A82E008" + MemIds.NewEntryId();
            BusyStatus = rdoBusyStatus.olBusy;
            MeetingStatus = rdoMeetingStatus.olNonMeeting;
            ReminderMinutesBeforeStart = 15;
            DateTime now = DateTime.Now;
            Start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Local).AddHours(1);
            End = Start.AddMinutes(30);
            Recipients = new MemRecipients();
            string owner = folder.Store.Profile.OwnerAddress;
            if (owner != null)
            {
                SenderEmailAddress = owner;
                Organizer = owner;
            }
        }

        public string GlobalAppointmentID { get; protected set; }
        public bool ReminderSet { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public bool AllDayEvent { get; set; }
        public rdoBusyStatus BusyStatus { get; set; }
        public string Location { get { return Text(); } set { SetText(value); } }
        public rdoMeetingStatus MeetingStatus { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Organizer { get { return Text(); } set { SetText(value); } }
        public RDORecipients Recipients { get; protected set; }

        public virtual bool IsRecurring
        {
            get { return m_pattern != null; }
        }

        // The first call makes the appointment recurring (weekly on the start's weekday, no end).
        public virtual RDORecurrencePattern GetRecurrencePattern()
        {
            if (m_pattern == null)
            {
                m_pattern = new MemRecurrencePattern(this);
            }
            return m_pattern;
        }

        internal void CopyTo(MemAppointmentItem other)
        {
            other.Subject = Subject;
            other.Body = Body;
            other.HTMLBody = HTMLBody;
            other.Categories = Categories;
            other.Location = Location;
            other.AllDayEvent = AllDayEvent;
            other.BusyStatus = BusyStatus;
            other.ReminderSet = ReminderSet;
            other.ReminderMinutesBeforeStart = ReminderMinutesBeforeStart;
            other.MeetingStatus = MeetingStatus;
            other.Organizer = Organizer;
            other.SenderName = SenderName;
            other.SenderEmailAddress = SenderEmailAddress;
            other.GlobalAppointmentID = GlobalAppointmentID;
            other.CreationTime = CreationTime;
            other.LastModificationTime = LastModificationTime;
            foreach (RDORecipient recipient in Recipients)
            {
                RDORecipient copy = other.Recipients.Add(recipient.Name);
                copy.Address = recipient.Address;
                copy.Type = recipient.Type;
                copy.MeetingResponseStatus = recipient.MeetingResponseStatus;
            }
            CopyPropertiesTo(other);
        }

        internal void Touch()
        {
            LastModificationTime = DateTime.Now;
        }
    }

    // One occurrence of a recurring appointment. Saving it records a changed exception, deleting it a
    // deleted one; both change the master.
    internal class MemOccurrence : MemAppointmentItem
    {
        private readonly MemAppointmentItem m_master;
        private readonly MemRecurrencePattern m_pattern;

        public MemOccurrence(MemAppointmentItem master, MemRecurrencePattern pattern, DateTime originalDate)
            : base(master.Folder)
        {
            m_master = master;
            m_pattern = pattern;
            OriginalDate = originalDate;
            master.CopyTo(this);
            Start = originalDate;
            End = originalDate.AddMinutes(pattern.Duration);
        }

        public DateTime OriginalDate { get; private set; }

        public override string EntryID
        {
            get { return m_master.EntryID; }
            protected set { }
        }

        public override bool IsRecurring
        {
            get { return false; }
        }

        public override RDORecurrencePattern GetRecurrencePattern()
        {
            return m_pattern;
        }

        public override void Save()
        {
            Touch();
            m_pattern.SetException(OriginalDate, this, false);
            m_master.Touch();
        }

        public override void Delete(object deleteFlags = null)
        {
            m_pattern.SetException(OriginalDate, null, true);
            m_master.Touch();
        }
    }

    internal class MemRecurrencePattern : RDORecurrencePattern
    {
        private readonly MemAppointmentItem m_master;
        private readonly List<MemException> m_exceptions = new List<MemException>();
        private DateTime m_endTime;

        public MemRecurrencePattern(MemAppointmentItem master)
        {
            m_master = master;
            DateTime start = master.Start;
            RecurrenceType = rdoRecurrenceType.olRecursWeekly;
            StartTime = start;
            m_endTime = MemItem.NoDate;
            DayOfMonth = start.Day;
            DayOfWeekMask = DayBit(start);
            MonthOfYear = start.Month;
            Interval = 1;
            PatternEndKind = rdoRecurrenceEndKind.rdoNeverEnd;
        }

        public rdoRecurrenceType RecurrenceType { get; set; }
        public DateTime StartTime { get; set; }
        public int DayOfMonth { get; set; }
        public int DayOfWeekMask { get; set; }
        public int Instance { get; set; }
        public int Interval { get; set; }
        public int MonthOfYear { get; set; }
        public rdoRecurrenceEndKind PatternEndKind { get; private set; }

        // Minutes between the appointment's start and end.
        public int Duration
        {
            get { return (int)(m_master.End - m_master.Start).TotalMinutes; }
        }

        // Setting an end date makes the pattern end on that date.
        public DateTime EndTime
        {
            get { return m_endTime; }
            set
            {
                m_endTime = value;
                PatternEndKind = rdoRecurrenceEndKind.rdoEndAfterDate;
            }
        }

        private int m_occurrences;

        // Setting a count makes the pattern end after that many occurrences.
        public int Occurrences
        {
            get { return m_occurrences; }
            set
            {
                m_occurrences = value;
                PatternEndKind = rdoRecurrenceEndKind.rdoEnd;
            }
        }

        public bool NoEndDate
        {
            get { return PatternEndKind == rdoRecurrenceEndKind.rdoNeverEnd; }
            set
            {
                if (value)
                {
                    PatternEndKind = rdoRecurrenceEndKind.rdoNeverEnd;
                }
                else if (PatternEndKind == rdoRecurrenceEndKind.rdoNeverEnd)
                {
                    PatternEndKind = rdoRecurrenceEndKind.rdoEndAfterDate;
                }
            }
        }

        public RDOExceptions Exceptions
        {
            get { return new MemExceptions(m_exceptions.ToList()); }
        }

        // Finds the occurrence whose original date falls on the given day (the time is ignored):
        // an existing changed exception, or a new occurrence when the pattern has one that day;
        // null for a deleted occurrence or a day without one.
        public object GetOccurence(object date)
        {
            DateTime day = Convert.ToDateTime(date).Date;
            MemException exception = m_exceptions.FirstOrDefault(e => e.OriginalDate.Date == day);
            if (exception != null)
            {
                return exception.Deleted ? null : exception.Item;
            }
            if (!IsOccurrenceDay(day))
            {
                return null;
            }
            return new MemOccurrence(m_master, this, day + StartTime.TimeOfDay);
        }

        internal void SetException(DateTime originalDate, MemOccurrence item, bool deleted)
        {
            m_exceptions.RemoveAll(e => e.OriginalDate.Date == originalDate.Date);
            m_exceptions.Add(new MemException(item, deleted, originalDate));
        }

        private bool IsOccurrenceDay(DateTime day)
        {
            if (day < StartTime.Date || !Matches(day))
            {
                return false;
            }
            if (PatternEndKind == rdoRecurrenceEndKind.rdoEndAfterDate)
            {
                return day <= EndTime.Date;
            }
            if (PatternEndKind == rdoRecurrenceEndKind.rdoEnd)
            {
                int count = 0;
                for (DateTime d = StartTime.Date; d <= day; d = d.AddDays(1))
                {
                    if (Matches(d))
                    {
                        count++;
                    }
                }
                return count <= Occurrences;
            }
            return true;
        }

        // Outlook's rules: DayOfWeekMask bits Sunday=1 … Saturday=64, Instance 1-4 or 5 (and 0) for the last.
        private bool Matches(DateTime day)
        {
            DateTime start = StartTime.Date;
            int interval = Math.Max(1, Interval);
            int months = (day.Year - start.Year) * 12 + day.Month - start.Month;
            int mask = DayOfWeekMask != 0 ? DayOfWeekMask : DayBit(start);
            int dayOfMonth = DayOfMonth > 0 ? DayOfMonth : start.Day;
            int monthOfYear = MonthOfYear > 0 ? MonthOfYear : start.Month;
            switch (RecurrenceType)
            {
                case rdoRecurrenceType.olRecursDaily:
                    return (day - start).Days % interval == 0;
                case rdoRecurrenceType.olRecursWeekly:
                    int weeks = (WeekStart(day) - WeekStart(start)).Days / 7;
                    return (mask & DayBit(day)) != 0 && weeks % interval == 0;
                case rdoRecurrenceType.olRecursMonthly:
                    return months % interval == 0 && IsDayOfMonth(day, dayOfMonth);
                case rdoRecurrenceType.olRecursMonthNth:
                    return months % interval == 0 && IsNthDay(day, mask);
                case rdoRecurrenceType.olRecursYearly:
                    return (day.Year - start.Year) % interval == 0 && day.Month == monthOfYear && IsDayOfMonth(day, dayOfMonth);
                case rdoRecurrenceType.olRecursYearNth:
                    return (day.Year - start.Year) % interval == 0 && day.Month == monthOfYear && IsNthDay(day, mask);
                default:
                    return false;
            }
        }

        private bool IsNthDay(DateTime day, int mask)
        {
            if ((mask & DayBit(day)) == 0)
            {
                return false;
            }
            if (Instance >= 1 && Instance <= 4)
            {
                return (day.Day - 1) / 7 + 1 == Instance;
            }
            return day.AddDays(7).Month != day.Month;
        }

        private static bool IsDayOfMonth(DateTime day, int dayOfMonth)
        {
            return day.Day == Math.Min(dayOfMonth, DateTime.DaysInMonth(day.Year, day.Month));
        }

        private static DateTime WeekStart(DateTime day)
        {
            return day.Date.AddDays(-(int)day.DayOfWeek);
        }

        private static int DayBit(DateTime day)
        {
            return 1 << (int)day.DayOfWeek;
        }
    }

    internal class MemException : RDOException
    {
        public MemException(object item, bool deleted, DateTime originalDate)
        {
            Item = item;
            Deleted = deleted;
            OriginalDate = originalDate;
        }

        public object Item { get; private set; }
        public bool Deleted { get; private set; }
        public DateTime OriginalDate { get; private set; }
    }

    internal class MemExceptions : RDOExceptions
    {
        private readonly List<MemException> m_exceptions;

        public MemExceptions(List<MemException> exceptions)
        {
            m_exceptions = exceptions;
        }

        public IEnumerator GetEnumerator()
        {
            return m_exceptions.GetEnumerator();
        }
    }

    internal class MemRecipients : RDORecipients
    {
        private readonly List<MemRecipient> m_recipients = new List<MemRecipient>();

        public int Count
        {
            get { return m_recipients.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_recipients.ToList().GetEnumerator();
        }

        /// <summary>
        /// The new recipient's address is just the name text, and its type is 1. No address book
        /// lookup happens here or later.
        /// </summary>
        public RDORecipient Add(object name)
        {
            string text = Convert.ToString(name);
            MemRecipient recipient = new MemRecipient { Name = text, Address = text, Type = 1 };
            m_recipients.Add(recipient);
            return recipient;
        }

        public void Clear()
        {
            m_recipients.Clear();
        }

        /// <summary>
        /// Always reports success without resolving anything or showing a dialog. Redemption
        /// resolves each recipient against the address book and returns false when any of them
        /// fails.
        /// </summary>
        public bool ResolveAll(object showDialog = null, object parentWindow = null)
        {
            return true;
        }
    }

    internal class MemRecipient : RDORecipient
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int Type { get; set; }
        public int MeetingResponseStatus { get; set; }
    }
}
