/*
 * Holds MAPI property names as quoted strings, the form GetEntryId uses as a recordset field name,
 * along with numeric MAPI flag values; the double quotes are part of each value.
 */
namespace PELDEBEX.Client.Outlook.Sync
{
    public class MAPIConstants
    {
        //http://schemas.microsoft.com/mapi/proptag/0x1035001F
        public const string PR_INTERNET_MESSAGE_ID_W = "\"http://schemas.microsoft.com/mapi/proptag/0x1035001F\"";
        //http://schemas.microsoft.com/mapi/proptag/0x66700102
        public const string PR_LONGTERM_ENTRYID_FROM_TABLE = "\"http://schemas.microsoft.com/mapi/proptag/0x66700102\"";
        //http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85780003
        public const string PR_Header_Message =
            "\"http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85780003\"";

        /// <summary>
        /// Each flag is a single bit, so any of them can be combined with bitwise OR.
        /// </summary>
        public const ulong MAPI_BEST_ACCESS = 0x00000010;
        public const ulong MAPI_NO_CACHE = 0x00000200;
        public const ulong MAPI_MODIFY = 0x00000001;
        public const ulong MDB_ONLINE = 0x00000100;
    }
}
