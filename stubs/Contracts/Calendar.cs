// Stand-in for the CRM server's calendar contracts (PELDEBEX.ServerCluster.Calendar): calendar items, recurrences, reminders, participants.
namespace PELDEBEX.ServerCluster.Calendar
{
    using System;
    using System.Collections.Generic;
    using PELDEBEX.ServerCluster.Common;

    // Same bits as Outlook's DayOfWeekMask.
    [Flags]
    public enum DayOfWeek
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64
    }

    // First..Fifth are Outlook's Instance 1..5; Last is Instance 0.
    public enum WeekOfMonth
    {
        Last = 0,
        First = 1,
        Second = 2,
        Third = 3,
        Fourth = 4,
        Fifth = 5
    }

    public enum RecurrenceType
    {
        Single,
        Recurrence,
        PELDEBEXRecurrenceException,
        PELDEBEXRecurrenceExceptionDeleted
    }

    public enum RecurrenceFrequency
    {
        Daily,
        Weekly,
        Monthly,
        Yearly,
        Weekday,
        Custom
    }

    public enum RecurrenceRange
    {
        NoEndDate,
        OccurrencesCount,
        DateEnd
    }

    public enum ReminderType
    {
        ReminderBeforeStart
    }

    public enum ReminderSourceType
    {
        Outlook
    }

    public enum VisualStatus
    {
        Free = 0,
        Tentative = 1,
        Busy = 2,
        OutOfOffice = 3
    }

    public enum CalendarType
    {
        Appointment,
        Meeting
    }

    public enum ParticipantStatus
    {
        NeedsAction,
        Tentative,
        Accepted,
        Declined,
        Delegated
    }

    public enum MeetingStatus
    {
        NoMeeting,
        Accepted,
        Canceled,
        Declined
    }

    public class Calendar
    {
        public Guid Id { get; set; }
        public string UID { get; set; }
        public string OutlookUID { get; set; }
        public bool IsPELDEBEXMeeting { get; set; }
        public bool IsPrivate { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public CalendarType CalendarType { get; set; }
        public RecurrenceType RecurrenceType { get; set; }
        public string Organizer { get; set; }
        public bool AllDay { get; set; }
        public Guid VisualLabelId { get; set; }
        public int VisualStatusId { get; set; }
        public Participant[] Participants { get; set; } = Array.Empty<Participant>();
        public DateTime OriginalDate { get; set; }
        public Guid RecurrenceId { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatorId { get; set; }
        public Guid OwnerId { get; set; }
        public DateTime ModifiedOn { get; set; }
        public MeetingStatus MeetingStatus { get; set; }
    }

    public class CalendarLong
    {
        public Calendar Calendar { get; set; }
        public ItemNew ItemNew { get; set; }
        public ItemRelation[] ItemRelations { get; set; } = Array.Empty<ItemRelation>();
        public string TempLoc { get; set; }
        public FileUploadArgs FileUploadArgs { get; set; }
        public Recurrence Recurrence { get; set; }
        public IList<Reminder> Reminders { get; set; }
        public string HtmlBody { get; set; }
    }

    public class CalendarHeaderLong : SyncHeaderLong
    {
        public string GlobalAppointmentId { get; set; }
    }

    public class Recurrence
    {
        public Guid Id { get; set; }
        public bool AllDay { get; set; }
        public int DayOfMonth { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public int Duration { get; set; }
        public WeekOfMonth WeekOfMonth { get; set; }
        public int Periodicity { get; set; }
        public int MonthOfYear { get; set; }
        public int OccurrenceCount { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public RecurrenceRange Range { get; set; }
        public RecurrenceFrequency RecurrenceFrequency { get; set; }
        public List<RecurrenceException> RecurrenceExceptions { get; set; } = new List<RecurrenceException>();
    }

    public class RecurrenceException
    {
        public bool Deleted { get; set; }
        public DateTime OriginalDate { get; set; }
        public CalendarLong ExceptionItem { get; set; }
    }

    public class Reminder
    {
        public int TimeBeforeStart { get; set; }
        public ReminderType ReminderType { get; set; }
        public bool Notified { get; set; }
        public ReminderSourceType SourceType { get; set; }
        public Guid CalendarId { get; set; }
    }

    public class Participant
    {
        public string Email { get; set; }
        public string Name { get; set; }
        public ParticipantStatus Status { get; set; }
    }

    public class CalendarCategory
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
