using System;

namespace LotteryMonitor
{
    internal enum CloudSyncState { Offline, Idle, Syncing, Ok, Error }

    /// <summary>
    /// Copied by value; read for status text only once _hasAiBalanceInfo is true.
    /// </summary>
    internal struct AiBalanceInfo
    {
        public double Balance;
        public string EnabledPct;
        public bool ManualOverride;
        public bool SyncedWithClient;
        public string UpdatedAt;
    }
}
