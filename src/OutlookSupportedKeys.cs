namespace PELDEBEX.Client.Outlook.Sync
{
    /// <summary>
    /// Action keys the module registers with the host.
    /// </summary>
    public static class OutlookSupportedKeys
    {
        public const string SyncNow = "Outlook.SupportedKeys.SyncNow";
        public const string Cancel = "Outlook.SupportedKeys.Cancel";
    }
}
