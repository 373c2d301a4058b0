// Stand-in for the CRM client host framework (PELDEBEX.Client.Framework): module base class,
// action/event dispatch and the module registry, all in memory (see README).
using System;
using System.Collections.Generic;

namespace PELDEBEX.Client.Framework
{
    public delegate System.EventArgs ActionModuleHandler(string key, object sender, System.EventArgs e);

    public delegate System.EventArgs EventModuleHandler(string key, object sender, System.EventArgs e);

    public interface IModule
    {
        System.EventArgs PerformAction(string key, object sender, System.EventArgs args);
    }

    public abstract class BaseClass : IModule, IDisposable
    {
        private readonly Dictionary<string, ActionModuleHandler> m_actions = new Dictionary<string, ActionModuleHandler>();
        private readonly object m_actionsLock = new object();

        protected BaseClass()
        {
        }

        public virtual void Initialize()
        {
            RegisterHandlers();
        }

        public virtual void RegisterHandlers()
        {
        }

        protected virtual void DisposeModule()
        {
        }

        protected void AddSupportedAction(string key, ActionModuleHandler handler)
        {
            lock (m_actionsLock)
            {
                m_actions[key] = handler;
            }
        }

        public System.EventArgs PerformAction(string key, object sender, System.EventArgs args)
        {
            ActionModuleHandler handler;
            lock (m_actionsLock)
            {
                if (key == null || !m_actions.TryGetValue(key, out handler))
                {
                    return null;
                }
            }
            return handler(key, sender, args);
        }

        // The host unloads a module through this.
        public void Dispose()
        {
            DisposeModule();
        }
    }

    // Type of ModuleInfoCollection.DefaultModule: the host's event hub, handlers kept per key.
    public class EventModule
    {
        private readonly Dictionary<string, List<EventModuleHandler>> m_handlers = new Dictionary<string, List<EventModuleHandler>>();
        private readonly object m_lock = new object();

        public void AddSupportedEvent(string key, EventModuleHandler handler)
        {
            lock (m_lock)
            {
                List<EventModuleHandler> list;
                if (!m_handlers.TryGetValue(key, out list))
                {
                    list = new List<EventModuleHandler>();
                    m_handlers[key] = list;
                }
                list.Add(handler);
            }
        }

        public void RemoveSupportedEvent(string key, EventModuleHandler handler)
        {
            lock (m_lock)
            {
                List<EventModuleHandler> list;
                if (m_handlers.TryGetValue(key, out list))
                {
                    int index = list.FindIndex(h => h.Equals(handler));
                    if (index >= 0)
                    {
                        list.RemoveAt(index);
                    }
                }
            }
        }

        public void RaiseSupportedEvent(string key, object sender, System.EventArgs args)
        {
            EventModuleHandler[] handlers;
            lock (m_lock)
            {
                List<EventModuleHandler> list;
                if (!m_handlers.TryGetValue(key, out list))
                {
                    return;
                }
                handlers = list.ToArray();
            }
            foreach (EventModuleHandler handler in handlers)
            {
                handler(key, sender, args);
            }
        }
    }

    public class ModuleInfo
    {
        public ModuleInfo(string name, IModule module)
        {
            Name = name;
            PrimaryModule = module;
        }

        public string Name { get; private set; }

        public IModule PrimaryModule { get; private set; }
    }

    public class ModuleInfoCollection
    {
        private static readonly EventModule m_defaultModule = new EventModule();
        private static readonly List<string> m_initializingMessages = new List<string>();
        private static readonly ModuleInfoCollection m_instance = new ModuleInfoCollection();

        private readonly Dictionary<string, ModuleInfo> m_modules = new Dictionary<string, ModuleInfo>();

        // The host's own modules are loaded once, when the collection is first used.
        static ModuleInfoCollection()
        {
            HostModules.CalendarStorageModule calendar = new HostModules.CalendarStorageModule();
            calendar.Initialize();
            m_instance.Register(HostModules.CalendarStorageModule.ModuleName, calendar);

            HostModules.EmailActionModule email = new HostModules.EmailActionModule();
            email.Initialize();
            m_instance.Register(HostModules.EmailActionModule.ModuleName, email);
        }

        private ModuleInfoCollection()
        {
        }

        public static EventModule DefaultModule
        {
            get { return m_defaultModule; }
        }

        // Startup messages the modules reported, in order (the host's splash screen shows them).
        public static List<string> InitializingMessages
        {
            get { return m_initializingMessages; }
        }

        public static void OnModuleInitializing(object module, string message)
        {
            lock (m_initializingMessages)
            {
                m_initializingMessages.Add(message);
            }
        }

        public static ModuleInfoCollection InstanceOf()
        {
            return m_instance;
        }

        public ModuleInfo this[string moduleName]
        {
            get
            {
                lock (m_modules)
                {
                    ModuleInfo info;
                    if (!m_modules.TryGetValue(moduleName, out info))
                    {
                        throw new KeyNotFoundException(string.Format("Module '{0}' is not loaded.", moduleName));
                    }
                    return info;
                }
            }
        }

        public void Register(string name, IModule module)
        {
            lock (m_modules)
            {
                m_modules[name] = new ModuleInfo(name, module);
            }
        }
    }
}

namespace PELDEBEX.Client.Framework.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ModuleAttribute : Attribute
    {
        public ModuleAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
