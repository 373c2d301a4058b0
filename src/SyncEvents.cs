/*
 * Delegate types for the engine's four events: start and done carry a text, progress adds total
 * and current step numbers, and exception carries the caught error.
 */
using System;

namespace PELDEBEX.ServerCluster.Sync
{
    public delegate void SyncStartEventHandler(object sender, string message);

    public delegate void SyncProgressEventHandler(object sender, int total, int current, string message);

    public delegate void SyncExceptionEventHandler(object sender, Exception ex);

    public delegate void SyncDoneEventHandler(object sender, string message);
}
