// Stand-in for the CRM client's global state (PELDEBEX.Client.Global.Global), its language service,
// and namespaces the module imports without using anything from them (see README).
using System;
using System.Collections.Generic;

namespace PELDEBEX.Client.Global
{
    public static class Global
    {
        public static Guid LoginUserId { get; set; }

        // The login user's e-mail address.
        public static string LoginUserName { get; set; }

        public static string TempPath { get; set; }

        public static bool IsFinishedLoading { get; set; }

        public static bool IsClientConnected { get; set; }

        public static bool IsSyncing { get; set; }

        public static global::PELDEBEX.ServerCluster.Email.Capture.UserAccount UserAccount { get; set; }
    }
}

namespace PELDEBEX.Client.Language
{
    public static class LanguageService
    {
        private static readonly Dictionary<string, string> m_strings = new Dictionary<string, string>()
        {
            { "Form.Main.Shell.Progress.Startup.21", "Outlook sync is starting..." }
        };

        // An unknown key comes back as itself.
        public static string GetString(string key)
        {
            string text;
            if (key != null && m_strings.TryGetValue(key, out text))
            {
                return text;
            }
            return key;
        }
    }
}

namespace PELDEBEX.Client.Entity
{
    internal static class NamespaceAnchor
    {
    }
}

namespace PELDEBEX.ClientProvider
{
    internal static class NamespaceAnchor
    {
    }
}
