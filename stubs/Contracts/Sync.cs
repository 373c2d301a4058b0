// Stand-in for the CRM server's sync settings (PELDEBEX.ServerCluster.Sync): per-kind sync configuration.
namespace PELDEBEX.ServerCluster.Sync
{
    public enum SyncMode
    {
        DIRECTION_FORWARD,
        DIRECTION_BACKWARD,
        DIRECTION_BOTH
    }

    public class SyncConfig
    {
        public bool IsEnabled { get; set; }
        public SyncMode SyncMode { get; set; }
        public bool IsSyncAddFromSrc { get; set; }
        public bool IsSyncUpdateFromSrc { get; set; }
        public bool IsSyncDeleteFromSrc { get; set; }
    }
}
