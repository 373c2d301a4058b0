// Stand-in for the CRM client's own modules that the sync module talks to: the calendar storage
// module (calendar view) and the e-mail action module (see README).
using System;
using System.Collections.Generic;

namespace PELDEBEX.Client.HostModules
{
    using PELDEBEX.Client.Framework;
    using PELDEBEX.Client.Framework.Default.EventArgs;
    using PELDEBEX.Client.Framework.Email.Action.EventArgs;

    // The calendar view's storage module: tells whose calendar is shown and records the items the
    // view was asked to refresh or remove.
    public class CalendarStorageModule : BaseClass
    {
        public const string ModuleName = "Calendar.Main.Modules.Storage";
        public const string GetUserId = "Calendar.Main.SupportedKeys.GetUserId";
        public const string SyncRefreshCalendarItemInGUI = "Calendar.Main.SupportedKeys.SyncRefreshCalendarItemInGUI";
        public const string RemoveCalendarItemFromGUI = "Calendar.Main.SupportedKeys.RemoveCalendarItemFromGUI";

        private readonly List<Guid> m_refreshedIds = new List<Guid>();
        private readonly List<Guid> m_removedIds = new List<Guid>();

        // The user whose calendar the view shows; null means the login user.
        public Guid? ViewUserId { get; set; }

        public List<Guid> RefreshedIds
        {
            get { return m_refreshedIds; }
        }

        public List<Guid> RemovedIds
        {
            get { return m_removedIds; }
        }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            AddSupportedAction(GetUserId, new ActionModuleHandler(OnGetUserId));
            AddSupportedAction(SyncRefreshCalendarItemInGUI, new ActionModuleHandler(OnRefresh));
            AddSupportedAction(RemoveCalendarItemFromGUI, new ActionModuleHandler(OnRemove));
        }

        private System.EventArgs OnGetUserId(string key, object sender, System.EventArgs e)
        {
            return new ParameterEventArgs<Guid>(ViewUserId ?? PELDEBEX.Client.Global.Global.LoginUserId);
        }

        private System.EventArgs OnRefresh(string key, object sender, System.EventArgs e)
        {
            global::PELDEBEX.ServerCluster.Calendar.CalendarLong item = ((ParameterEventArgs<global::PELDEBEX.ServerCluster.Calendar.CalendarLong>)e).Value;
            lock (m_refreshedIds)
            {
                m_refreshedIds.Add(item != null && item.Calendar != null ? item.Calendar.Id : Guid.Empty);
            }
            return null;
        }

        private System.EventArgs OnRemove(string key, object sender, System.EventArgs e)
        {
            lock (m_removedIds)
            {
                m_removedIds.Add(((ParameterEventArgs<Guid>)e).Value);
            }
            return null;
        }
    }

    // The e-mail module: removes e-mails on the server when asked through the RemoveEmail event.
    public class EmailActionModule : BaseClass
    {
        public const string ModuleName = "Email.Main.Modules.Action";
        public const string RemoveEmail = "Email.Action.EventKeys.RemoveEmail";

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            ModuleInfoCollection.DefaultModule.AddSupportedEvent(RemoveEmail, new EventModuleHandler(OnRemoveEmail));
        }

        private System.EventArgs OnRemoveEmail(string key, object sender, System.EventArgs e)
        {
            foreach (RemoveEmailEventArgs item in ((RemoveEmailEventArgsList)e).Items)
            {
                PELDEBEX.Client.Access.Proxy.ServerProvider.Server.EmailDB.Delete(item.EmailItemId);
            }
            return null;
        }
    }
}
