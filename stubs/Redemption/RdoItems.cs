// Stand-in for the Redemption RDO library: in-memory items (the common RDOMail part with its named
// property bag and RFC 822 SaveAs/Import through MimeKit, mail/post items and contacts) (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using MimeKit;

namespace Redemption
{
    internal abstract class MemItem : RDOMail, RDOItemFields
    {
        public const string LongTermEntryIdTag = "http://schemas.microsoft.com/mapi/proptag/0x66700102";
        public const string InternetMessageIdTag = "http://schemas.microsoft.com/mapi/proptag/0x1035001f";
        public const string ImapFlagTag = "http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-c000-000000000046}/85780003";
        // What Outlook reports for an unset date.
        public static readonly DateTime NoDate = new DateTime(4501, 1, 1, 0, 0, 0, DateTimeKind.Local);

        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        private readonly Dictionary<string, string> m_texts = new Dictionary<string, string>();
        private DateTime? m_sentOn;

        protected MemItem(MemFolder folder)
        {
            Folder = folder;
            CreationTime = DateTime.Now;
            LastModificationTime = CreationTime;
        }

        public MemFolder Folder { get; private set; }
        public bool IsDeleted { get; protected set; }

        public virtual string EntryID { get; protected set; }
        public DateTime CreationTime { get; protected set; }
        public DateTime LastModificationTime { get; protected set; }
        public bool Sent { get; set; }
        public string Body { get { return Text(); } set { SetText(value); } }
        public string HTMLBody { get { return Text(); } set { SetText(value); } }
        public string Categories { get { return Text(); } set { SetText(value); } }
        public string SenderName { get { return Text(); } set { SetText(value); } }
        public string SenderEmailAddress { get { return Text(); } set { SetText(value); } }
        public string To { get { return Text(); } set { SetText(value); } }
        public virtual string Subject { get { return Text(); } set { SetText(value); } }

        public object Parent
        {
            get { return Folder; }
        }

        public RDOStore Store
        {
            get { return Folder.Store; }
        }

        // Whole seconds, local time, as an RFC 822 date keeps it.
        public DateTime SentOn
        {
            get { return m_sentOn ?? NoDate; }
            set
            {
                DateTime local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
                m_sentOn = new DateTime(local.Ticks - local.Ticks % TimeSpan.TicksPerSecond, local.Kind);
            }
        }

        public RDOItemFields Fields
        {
            get { return this; }
        }

        object RDOItemFields.this[object propTag]
        {
            get { return GetProperty(propTag); }
            set { m_props[NormalizeTag(propTag)] = value; }
        }

        public object get_Fields(object propTag)
        {
            return GetProperty(propTag);
        }

        // The first Save gives the item its entry id and lists it in its folder.
        public virtual void Save()
        {
            if (IsDeleted)
            {
                throw new InvalidOperationException("The item was deleted.");
            }
            if (EntryID == null)
            {
                EntryID = MemIds.NewEntryId();
                Folder.SavedItems.Add(this);
            }
            LastModificationTime = DateTime.Now;
        }

        /// <summary>
        /// deleteFlags is ignored here, unlike Redemption, which acts on the flags. The item just
        /// leaves its folder's SavedItems list, and any later Save throws.
        /// </summary>
        public virtual void Delete(object deleteFlags = null)
        {
            Folder.SavedItems.Remove(this);
            IsDeleted = true;
        }

        /// <summary>
        /// Only From, To, Subject, Date, Message-ID and the text and HTML bodies are written.
        /// Redemption writes the item's full MIME content, including other recipients and
        /// attachments.
        /// </summary>
        public void SaveAs(string path, object type = null)
        {
            CheckRfc822(type);
            MimeMessage message = new MimeMessage();
            if (!string.IsNullOrEmpty(SenderEmailAddress))
            {
                message.From.Add(new MailboxAddress(SenderName ?? string.Empty, SenderEmailAddress));
            }
            else
            {
                message.Headers.Remove(HeaderId.From);
            }
            AddAddresses(message.To, To);
            message.Subject = Subject ?? string.Empty;
            if (m_sentOn.HasValue)
            {
                message.Date = new DateTimeOffset(m_sentOn.Value);
            }
            else
            {
                message.Headers.Remove(HeaderId.Date);
            }
            string messageId = GetProperty(InternetMessageIdTag) as string;
            if (!string.IsNullOrEmpty(messageId))
            {
                message.MessageId = messageId.Trim().TrimStart('<').TrimEnd('>');
            }
            else
            {
                message.Headers.Remove(HeaderId.MessageId);
            }
            BodyBuilder body = new BodyBuilder { TextBody = Body ?? string.Empty, HtmlBody = HTMLBody };
            message.Body = body.ToMessageBody();
            message.WriteTo(path);
        }

        /// <summary>
        /// Only the subject, the two bodies, the Date header, the Message-ID, the first From
        /// mailbox and the To mailboxes are read back. Redemption imports the whole MIME message,
        /// including other recipients and attachments.
        /// </summary>
        public void Import(string path, object type = null)
        {
            CheckRfc822(type);
            MimeMessage message = MimeMessage.Load(path);
            Subject = message.Subject;
            Body = message.TextBody ?? string.Empty;
            HTMLBody = message.HtmlBody;
            if (message.Headers.Contains(HeaderId.Date))
            {
                SentOn = message.Date.LocalDateTime;
            }
            else
            {
                m_sentOn = null;
            }
            if (!string.IsNullOrEmpty(message.MessageId))
            {
                m_props[InternetMessageIdTag] = "<" + message.MessageId + ">";
            }
            else
            {
                m_props.Remove(InternetMessageIdTag);
            }
            MailboxAddress from = message.From.Mailboxes.FirstOrDefault();
            SenderEmailAddress = from == null ? null : from.Address;
            SenderName = from == null ? null : (string.IsNullOrEmpty(from.Name) ? from.Address : from.Name);
            To = JoinAddresses(message.To);
        }

        // A MAPI table column: a quoted property tag, or a plain property name; missing/null is DBNull.Value.
        public object GetColumn(string column)
        {
            string name = column.Trim();
            if (name.StartsWith("\""))
            {
                return GetProperty(name);
            }
            object value;
            if (TryGetColumn(name, out value))
            {
                return value ?? DBNull.Value;
            }
            PropertyInfo property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || property.GetIndexParameters().Length > 0)
            {
                return DBNull.Value;
            }
            return property.GetValue(this) ?? DBNull.Value;
        }

        protected virtual bool TryGetColumn(string name, out object value)
        {
            if (string.Equals(name, "SentOn", StringComparison.OrdinalIgnoreCase))
            {
                value = m_sentOn;
                return true;
            }
            value = null;
            return false;
        }

        // An unset string property reads null (DBNull.Value in a table).
        protected string Text([CallerMemberName] string name = null)
        {
            string value;
            return m_texts.TryGetValue(name, out value) ? value : null;
        }

        // Assigning null stores an empty string, as a COM string property does.
        protected void SetText(string value, [CallerMemberName] string name = null)
        {
            m_texts[name] = value ?? string.Empty;
        }

        protected void ClearText(string name)
        {
            m_texts.Remove(name);
        }

        protected object GetProperty(object propTag)
        {
            string tag = NormalizeTag(propTag);
            if (tag == LongTermEntryIdTag)
            {
                // Only an Exchange store gives the long-term entry id; other stores read DBNull.
                bool exchange = Folder.Store.StoreAccount.AccountType == rdoAccountType.atExchange;
                return exchange && EntryID != null ? (object)EntryID : DBNull.Value;
            }
            object value;
            if (m_props.TryGetValue(tag, out value))
            {
                return value ?? DBNull.Value;
            }
            return DefaultProperty(tag);
        }

        protected virtual object DefaultProperty(string tag)
        {
            return DBNull.Value;
        }

        protected void CopyPropertiesTo(MemItem other)
        {
            foreach (KeyValuePair<string, object> pair in m_props)
            {
                other.m_props[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// An integer property tag, which Redemption accepts, becomes its decimal text here. For
        /// example, 0x1035001F becomes "269811743", which matches none of the DASL-named tags
        /// above, so it reads DBNull.Value.
        /// </summary>
        private static string NormalizeTag(object propTag)
        {
            return Convert.ToString(propTag).Trim().Trim('"').ToLowerInvariant();
        }

        private static void CheckRfc822(object type)
        {
            // A null type counts as RFC 822. Any other format, such as MSG, throws
            // NotSupportedException here, while Redemption's SaveAs and Import also handle MSG and
            // other formats.
            rdoSaveAsType saveAs = type == null ? rdoSaveAsType.olRFC822 : (rdoSaveAsType)Convert.ToInt32(type);
            if (saveAs != rdoSaveAsType.olRFC822 && saveAs != rdoSaveAsType.olRFC822_Outlook && saveAs != rdoSaveAsType.olRFC822_Redemption)
            {
                throw new NotSupportedException(string.Format("Format {0} is not supported.", type));
            }
        }

        private static void AddAddresses(InternetAddressList list, string addresses)
        {
            if (string.IsNullOrEmpty(addresses))
            {
                return;
            }
            foreach (string part in addresses.Split(';'))
            {
                InternetAddressList parsed;
                if (part.Trim().Length > 0 && InternetAddressList.TryParse(part.Trim(), out parsed))
                {
                    list.AddRange(parsed);
                }
            }
        }

        private static string JoinAddresses(InternetAddressList list)
        {
            return string.Join("; ", list.Mailboxes.Select(m => m.ToString()));
        }
    }

    // Mail and post items; the IMAP flag property reads 0 until set.
    internal class MemMailItem : MemItem
    {
        public MemMailItem(MemFolder folder)
            : base(folder)
        {
        }

        protected override object DefaultProperty(string tag)
        {
            return tag == ImapFlagTag ? (object)0 : DBNull.Value;
        }
    }

    internal class MemContactItem : MemItem, RDOContactItem
    {
        private static readonly string[] m_addressParts = { "Street", "PostOfficeBox", "City", "State", "PostalCode", "Country" };

        public MemContactItem(MemFolder folder)
            : base(folder)
        {
        }

        // Outlook shows a contact by its full name unless a subject was set.
        public override string Subject
        {
            get
            {
                string subject = base.Subject;
                if (!string.IsNullOrEmpty(subject))
                {
                    return subject;
                }
                return string.Join(" ", new[] { FirstName, MiddleName, LastName }.Where(s => !string.IsNullOrEmpty(s)));
            }
            set { base.Subject = value; }
        }

        public string FirstName { get { return Text(); } set { SetText(value); } }
        public string MiddleName { get { return Text(); } set { SetText(value); } }
        public string LastName { get { return Text(); } set { SetText(value); } }
        public string Title { get { return Text(); } set { SetText(value); } }
        public string JobTitle { get { return Text(); } set { SetText(value); } }
        public string WebPage { get { return Text(); } set { SetText(value); } }
        public string CompanyName { get { return Text(); } set { SetText(value); } }
        public string CompanyMainTelephoneNumber { get { return Text(); } set { SetText(value); } }

        public string Email1Address { get { return Text(); } set { SetEmail(1, value); } }
        public string Email2Address { get { return Text(); } set { SetEmail(2, value); } }
        public string Email3Address { get { return Text(); } set { SetEmail(3, value); } }
        public string Email1AddressType { get { return Text(); } }
        public string Email2AddressType { get { return Text(); } }
        public string Email3AddressType { get { return Text(); } }
        public string Email1EntryID { get { return Text(); } }
        public string Email2EntryID { get { return Text(); } }
        public string Email3EntryID { get { return Text(); } }

        public string AssistantTelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string BusinessTelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string Business2TelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string BusinessFaxNumber { get { return Text(); } set { SetText(value); } }
        public string CallbackTelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string CarTelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string HomeTelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string Home2TelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string HomeFaxNumber { get { return Text(); } set { SetText(value); } }
        public string ISDNNumber { get { return Text(); } set { SetText(value); } }
        public string MobileTelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string OtherTelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string OtherFaxNumber { get { return Text(); } set { SetText(value); } }
        public string PagerNumber { get { return Text(); } set { SetText(value); } }
        public string PrimaryTelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string RadioTelephoneNumber { get { return Text(); } set { SetText(value); } }
        public string TelexNumber { get { return Text(); } set { SetText(value); } }
        public string TTYTDDTelephoneNumber { get { return Text(); } set { SetText(value); } }

        public string BusinessAddress { get { return GetAddress("Business"); } set { SetAddress("Business", value); } }
        public string BusinessAddressStreet { get { return Text(); } set { SetText(value); } }
        public string BusinessAddressPostOfficeBox { get { return Text(); } set { SetText(value); } }
        public string BusinessAddressCity { get { return Text(); } set { SetText(value); } }
        public string BusinessAddressState { get { return Text(); } set { SetText(value); } }
        public string BusinessAddressPostalCode { get { return Text(); } set { SetText(value); } }
        public string BusinessAddressCountry { get { return Text(); } set { SetText(value); } }
        public string HomeAddress { get { return GetAddress("Home"); } set { SetAddress("Home", value); } }
        public string HomeAddressStreet { get { return Text(); } set { SetText(value); } }
        public string HomeAddressPostOfficeBox { get { return Text(); } set { SetText(value); } }
        public string HomeAddressCity { get { return Text(); } set { SetText(value); } }
        public string HomeAddressState { get { return Text(); } set { SetText(value); } }
        public string HomeAddressPostalCode { get { return Text(); } set { SetText(value); } }
        public string HomeAddressCountry { get { return Text(); } set { SetText(value); } }
        public string OtherAddress { get { return GetAddress("Other"); } set { SetAddress("Other", value); } }
        public string OtherAddressStreet { get { return Text(); } set { SetText(value); } }
        public string OtherAddressPostOfficeBox { get { return Text(); } set { SetText(value); } }
        public string OtherAddressCity { get { return Text(); } set { SetText(value); } }
        public string OtherAddressState { get { return Text(); } set { SetText(value); } }
        public string OtherAddressPostalCode { get { return Text(); } set { SetText(value); } }
        public string OtherAddressCountry { get { return Text(); } set { SetText(value); } }
        public string MailingAddress { get { return GetAddress("Mailing"); } set { SetAddress("Mailing", value); } }
        public string MailingAddressStreet { get { return Text(); } set { SetText(value); } }
        public string MailingAddressPostOfficeBox { get { return Text(); } set { SetText(value); } }
        public string MailingAddressCity { get { return Text(); } set { SetText(value); } }
        public string MailingAddressState { get { return Text(); } set { SetText(value); } }
        public string MailingAddressPostalCode { get { return Text(); } set { SetText(value); } }
        public string MailingAddressCountry { get { return Text(); } set { SetText(value); } }

        // An address registered as Exchange address of the profile becomes an "EX" address with
        // the address entry id; any other non-empty address is SMTP.
        private void SetEmail(int slot, string address)
        {
            string prefix = "Email" + slot;
            SetText(address, prefix + "Address");
            ClearText(prefix + "AddressType");
            ClearText(prefix + "EntryID");
            if (!string.IsNullOrEmpty(address))
            {
                MemAddressEntry entry = Folder.Store.Profile.FindExchangeAddress(address);
                SetText(entry == null ? "SMTP" : "EX", prefix + "AddressType");
                if (entry != null)
                {
                    SetText(entry.EntryID, prefix + "EntryID");
                }
            }
        }

        // The composite address is its non-empty parts, one a line.
        private string GetAddress(string kind)
        {
            return string.Join("\r\n", m_addressParts.Select(p => Text(kind + "Address" + p)).Where(s => !string.IsNullOrEmpty(s)));
        }

        // Setting a composite address clears its parts; a non-empty text is kept whole as the street.
        private void SetAddress(string kind, string value)
        {
            foreach (string part in m_addressParts)
            {
                ClearText(kind + "Address" + part);
            }
            if (!string.IsNullOrEmpty(value))
            {
                SetText(value, kind + "AddressStreet");
            }
        }
    }
}
