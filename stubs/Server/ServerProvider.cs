// Stand-in for the CRM client's server proxy (ServerProvider.Server.*) and its client cache facade
// (Shared.*), both over the in-memory store of Store.cs (see README).
namespace PELDEBEX.Client.Access.Proxy
{
    using PELDEBEX.Client.Access.Cache.Shared;

    public static class ServerProvider
    {
        private static readonly CrmServer m_server = new CrmServer();

        internal static ServerStore Store { get; private set; } = new ServerStore();

        public static CrmServer Server
        {
            get { return m_server; }
        }

        // Starts a new empty store (with a category root).
        public static void Reset()
        {
            Store = new ServerStore();
        }
    }

    // The server's services. The contact, company, category and relation services are the same
    // objects the client cache (Shared) hands out.
    public class CrmServer
    {
        public CategoryDB CategoryDB { get; } = new CategoryDB();
        public ContactDB ContactDB { get; } = new ContactDB();
        public CompanyDB CompanyDB { get; } = new CompanyDB();
        public EntityRelationDB EntityRelationDB { get; } = new EntityRelationDB();
        public CalendarDB CalendarDB { get; } = new CalendarDB();
        public CalendarCategoryDB CalendarCategoryDB { get; } = new CalendarCategoryDB();
        public EmailDB EmailDB { get; } = new EmailDB();
        public EmailFileTransferImpl EmailFileTransferImpl { get; } = new EmailFileTransferImpl();
        public BinaryFileTransferImpl BinaryFileTransferImpl { get; } = new BinaryFileTransferImpl();
        public ItemNewDB ItemNewDB { get; } = new ItemNewDB();
        internal CommonDB CommonDB { get; } = new CommonDB();
    }

    // The client cache (Shared.X.M calls of the module).
    public static class Shared
    {
        public static CategoryDB CategoryDB
        {
            get { return ServerProvider.Server.CategoryDB; }
        }

        public static CompanyDB CompanyDB
        {
            get { return ServerProvider.Server.CompanyDB; }
        }

        public static ContactDB ContactDB
        {
            get { return ServerProvider.Server.ContactDB; }
        }

        public static EntityRelationDB EntityRelationDB
        {
            get { return ServerProvider.Server.EntityRelationDB; }
        }

        public static CommonDB CommonDB
        {
            get { return ServerProvider.Server.CommonDB; }
        }
    }
}
