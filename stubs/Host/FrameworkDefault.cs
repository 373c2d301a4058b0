// Stand-in for the CRM client host framework's default keys, types and event arguments
// (PELDEBEX.Client.Framework.Default.*, PELDEBEX.Client.Framework.Email.Action.*) (see README).
using System.Collections.Generic;

namespace PELDEBEX.Client.Framework.Default
{
    public static class EventKeys
    {
        public const string ConnectionStatus = "Framework.Default.EventKeys.ConnectionStatus";
        public const string AccountSyncStart = "Framework.Default.EventKeys.AccountSyncStart";
        public const string AccountSyncProgress = "Framework.Default.EventKeys.AccountSyncProgress";
        public const string AccountSyncException = "Framework.Default.EventKeys.AccountSyncException";
        public const string AccountSyncDone = "Framework.Default.EventKeys.AccountSyncDone";
    }

    public static class ControlMessages
    {
    }
}

namespace PELDEBEX.Client.Framework.Default.Types
{
    public enum ConnectionStatus
    {
        CONNECTED,
        DISCONNECTED
    }
}

namespace PELDEBEX.Client.Framework.Default.EventArgs
{
    using PELDEBEX.Client.Framework.Default.Types;

    public class ParameterEventArgs<T> : global::System.EventArgs
    {
        public ParameterEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    public class ConnectionStatusEventArgs : global::System.EventArgs
    {
        public ConnectionStatusEventArgs(ConnectionStatus status)
        {
            Connected = status;
        }

        public ConnectionStatus Connected { get; private set; }
    }

    public class AccountSyncStartArgs : global::System.EventArgs
    {
        public string Message { get; set; }
    }

    public class AccountSyncDoneArgs : global::System.EventArgs
    {
        public string Message { get; set; }
    }

    public class AccountSyncExceptionArgs : global::System.EventArgs
    {
        public string Message { get; set; }
    }

    public class AccountSyncProgressArgs : global::System.EventArgs
    {
        public int Total { get; set; }

        public int Current { get; set; }

        public string Message { get; set; }
    }
}

namespace PELDEBEX.Client.Framework.Email.Action.EventArgs
{
    using PELDEBEX.ServerCluster.Common;

    public class RemoveEmailEventArgs : global::System.EventArgs
    {
        public global::System.Guid EmailItemId { get; set; }

        public ItemDirection ItemDirection { get; set; }
    }

    public class RemoveEmailEventArgsList : global::System.EventArgs
    {
        public RemoveEmailEventArgsList(List<RemoveEmailEventArgs> items)
        {
            Items = items ?? new List<RemoveEmailEventArgs>();
        }

        public List<RemoveEmailEventArgs> Items { get; private set; }
    }
}
