// Stand-in for the Redemption RDO library: the enums the sync module uses (see README).
namespace Redemption
{
    // Same numbers as PELDEBEX.Library.Common.CategoryColor (CategorySync casts between them).
    public enum rdoCategoryColor
    {
        olCategoryColorNone = -1,
        olCategoryColorRed = 0,
        olCategoryColorOrange = 1,
        olCategoryColorPeach = 2,
        olCategoryColorYellow = 3,
        olCategoryColorGreen = 4,
        olCategoryColorTeal = 5,
        olCategoryColorOlive = 6,
        olCategoryColorBlue = 7,
        olCategoryColorPurple = 8,
        olCategoryColorMaroon = 9
    }

    /// <summary>
    /// Only four item types are declared here. Outlook's olTaskItem (3), olJournalItem (4),
    /// olNoteItem (5) and olDistributionListItem (7) have no member in this enum.
    /// </summary>
    public enum rdoItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olContactItem = 2,
        olPostItem = 6
    }

    public enum rdoSaveAsType
    {
        olRFC822 = 1024,
        olRFC822_Outlook = 1025,
        olRFC822_Redemption = 1026
    }

    public enum rdoAccountType
    {
        atOther = 0,
        atExchange = 1,
        atPOP3 = 2,
        atIMAP = 3,
        atHTTP = 4
    }

    public enum rdoRecurrenceEndKind
    {
        rdoNeverEnd = 0,
        rdoEnd = 1,
        rdoEndAfterDate = 2
    }

    public enum rdoRecurrenceType
    {
        olRecursDaily = 0,
        olRecursWeekly = 1,
        olRecursMonthly = 2,
        olRecursMonthNth = 3,
        olRecursYearly = 5,
        olRecursYearNth = 6
    }

    public enum rdoBusyStatus
    {
        olFree = 0,
        olTentative = 1,
        olBusy = 2,
        olOutOfOffice = 3
    }

    public enum rdoMeetingStatus
    {
        olNonMeeting = 0,
        olMeeting = 1,
        olMeetingReceived = 3,
        olMeetingCanceled = 5
    }

    public enum rdoDeleteFlags
    {
        dfSoftDelete = 0,
        dfHardDelete = 2
    }

    // The numbers are the ones RDORecipient.MeetingResponseStatus reports (0 none … 5 not responded).
    public enum rdoResponseStatus
    {
        olResponseNone = 0,
        olResponseOrganized = 1,
        olResponseTentative = 2,
        olResponseAccepted = 3,
        olResponseDeclined = 4,
        olResponseNotResponded = 5
    }
}
