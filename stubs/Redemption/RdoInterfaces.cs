// Stand-in for the Redemption RDO library: the public RDO interfaces, shaped like the real interop
// (coclass interface RDOX : IRDOX), implemented by the in-memory mailbox (see README).
using System;
using System.Collections;

namespace Redemption
{
    /// <summary>
    /// Each interface here declares only part of the members of the Redemption interface of the
    /// same name, so code that calls any other member of the real library will not compile against
    /// this stub.
    /// </summary>
    public interface RDOSession
    {
        RDOProfiles Profiles { get; }
        RDOStores Stores { get; }
        RDOCategories Categories { get; }
        bool LoggedOn { get; }
        void Logon(object profileName = null, object password = null, object showDialog = null, object newSession = null, object parentWindowHandle = null, object noMailbox = null);
        void Logoff();
        RDOMail GetMessageFromID(string entryIDMessage, object entryIDStore = null, object flags = null);
        RDOAddressEntry GetAddressEntryFromID(string entryID, object flags = null);
    }

    public interface RDOProfiles : IEnumerable
    {
    }

    public interface RDOStores
    {
        RDOStore GetStoreFromID(string entryIDStore, object flags = null);
        RDOStore UnwrapStore(RDOStore store);
    }

    public interface RDOStore
    {
        string EntryID { get; }
        RDOAccount StoreAccount { get; }
        RDOFolder GetFolderFromID(string entryIDFolder, object flags = null);
    }

    public interface RDOAccount
    {
        rdoAccountType AccountType { get; }
    }

    public interface RDOAddressEntry
    {
        string SMTPAddress { get; }
    }

    public interface IRDOFolder
    {
        string EntryID { get; }
        string StoreID { get; }
        string Name { get; }
        RDOItems Items { get; }
    }

    public interface RDOFolder : IRDOFolder
    {
    }

    // Lists the saved items of the folder.
    public interface RDOItems : IEnumerable
    {
        _IMAPITable MAPITable { get; }
        RDOMail Add(object type = null);
    }

    public interface _IMAPITable
    {
        object ExecSQL(string sql);
    }

    // Named MAPI properties of an item by tag ("http://schemas.microsoft.com/mapi/..."); an unset one reads DBNull.Value.
    public interface RDOItemFields
    {
        object this[object propTag] { get; set; }
    }

    public interface IRDOMail
    {
        string EntryID { get; }
        DateTime CreationTime { get; }
        DateTime LastModificationTime { get; }
        object Parent { get; }
        RDOStore Store { get; }
        string Subject { get; set; }
        string Body { get; set; }
        string HTMLBody { get; set; }
        string Categories { get; set; }
        bool Sent { get; set; }
        DateTime SentOn { get; set; }
        string SenderName { get; set; }
        string SenderEmailAddress { get; set; }
        string To { get; set; }
        RDOItemFields Fields { get; }
        object get_Fields(object propTag);
        void Save();
        void Delete(object deleteFlags = null);
        void SaveAs(string path, object type = null);
        void Import(string path, object type = null);
    }

    public interface RDOMail : IRDOMail
    {
    }

    public interface IRDOContactItem : IRDOMail
    {
        string FirstName { get; set; }
        string MiddleName { get; set; }
        string LastName { get; set; }
        string Title { get; set; }
        string JobTitle { get; set; }
        string WebPage { get; set; }
        string CompanyName { get; set; }
        string CompanyMainTelephoneNumber { get; set; }

        string Email1Address { get; set; }
        string Email2Address { get; set; }
        string Email3Address { get; set; }
        string Email1AddressType { get; }
        string Email2AddressType { get; }
        string Email3AddressType { get; }
        string Email1EntryID { get; }
        string Email2EntryID { get; }
        string Email3EntryID { get; }

        string AssistantTelephoneNumber { get; set; }
        string BusinessTelephoneNumber { get; set; }
        string Business2TelephoneNumber { get; set; }
        string BusinessFaxNumber { get; set; }
        string CallbackTelephoneNumber { get; set; }
        string CarTelephoneNumber { get; set; }
        string HomeTelephoneNumber { get; set; }
        string Home2TelephoneNumber { get; set; }
        string HomeFaxNumber { get; set; }
        string ISDNNumber { get; set; }
        string MobileTelephoneNumber { get; set; }
        string OtherTelephoneNumber { get; set; }
        string OtherFaxNumber { get; set; }
        string PagerNumber { get; set; }
        string PrimaryTelephoneNumber { get; set; }
        string RadioTelephoneNumber { get; set; }
        string TelexNumber { get; set; }
        string TTYTDDTelephoneNumber { get; set; }

        string BusinessAddress { get; set; }
        string BusinessAddressStreet { get; set; }
        string BusinessAddressPostOfficeBox { get; set; }
        string BusinessAddressCity { get; set; }
        string BusinessAddressState { get; set; }
        string BusinessAddressPostalCode { get; set; }
        string BusinessAddressCountry { get; set; }
        string HomeAddress { get; set; }
        string HomeAddressStreet { get; set; }
        string HomeAddressPostOfficeBox { get; set; }
        string HomeAddressCity { get; set; }
        string HomeAddressState { get; set; }
        string HomeAddressPostalCode { get; set; }
        string HomeAddressCountry { get; set; }
        string OtherAddress { get; set; }
        string OtherAddressStreet { get; set; }
        string OtherAddressPostOfficeBox { get; set; }
        string OtherAddressCity { get; set; }
        string OtherAddressState { get; set; }
        string OtherAddressPostalCode { get; set; }
        string OtherAddressCountry { get; set; }
        string MailingAddress { get; set; }
        string MailingAddressStreet { get; set; }
        string MailingAddressPostOfficeBox { get; set; }
        string MailingAddressCity { get; set; }
        string MailingAddressState { get; set; }
        string MailingAddressPostalCode { get; set; }
        string MailingAddressCountry { get; set; }
    }

    public interface RDOContactItem : RDOMail, IRDOContactItem
    {
    }

    public interface IRDOAppointmentItem : IRDOMail
    {
        string GlobalAppointmentID { get; }
        bool IsRecurring { get; }
        RDORecurrencePattern GetRecurrencePattern();
        bool ReminderSet { get; set; }
        int ReminderMinutesBeforeStart { get; set; }
        bool AllDayEvent { get; set; }
        rdoBusyStatus BusyStatus { get; set; }
        string Location { get; set; }
        rdoMeetingStatus MeetingStatus { get; set; }
        DateTime Start { get; set; }
        DateTime End { get; set; }
        string Organizer { get; set; }
        RDORecipients Recipients { get; }
    }

    public interface RDOAppointmentItem : RDOMail, IRDOAppointmentItem
    {
    }

    public interface RDORecipients : IEnumerable
    {
        int Count { get; }
        RDORecipient Add(object name);
        void Clear();
        bool ResolveAll(object showDialog = null, object parentWindow = null);
    }

    public interface RDORecipient
    {
        string Name { get; set; }
        string Address { get; set; }
        int Type { get; set; }
        int MeetingResponseStatus { get; set; }
    }

    public interface RDORecurrencePattern
    {
        rdoRecurrenceType RecurrenceType { get; set; }
        DateTime StartTime { get; set; }
        DateTime EndTime { get; set; }
        int Duration { get; }
        int DayOfMonth { get; set; }
        int DayOfWeekMask { get; set; }
        int Instance { get; set; }
        int Interval { get; set; }
        int MonthOfYear { get; set; }
        int Occurrences { get; set; }
        bool NoEndDate { get; set; }
        rdoRecurrenceEndKind PatternEndKind { get; }
        RDOExceptions Exceptions { get; }
        object GetOccurence(object date);
    }

    public interface RDOExceptions : IEnumerable
    {
    }

    public interface RDOException
    {
        object Item { get; }
        bool Deleted { get; }
        DateTime OriginalDate { get; }
    }

    public interface RDOCategories : IEnumerable
    {
        RDOCategory Add(string name, rdoCategoryColor color = rdoCategoryColor.olCategoryColorNone, object shortcutKey = null);
    }

    public interface RDOCategory
    {
        string CategoryID { get; }
        string Name { get; set; }
        rdoCategoryColor Color { get; set; }
        DateTime LastTimeUsed { get; set; }
        void Delete();
    }
}
