using System;

namespace LotteryMonitor
{
    internal sealed class SyncCursor
    {
        public string SettingsSyncedAt = "";
        public string LastSettingsHash = "";
        public static SyncCursor Load(string rootDir) { return new SyncCursor(); }
        public void Save(string rootDir) { }
        public string GetLastDraw(string lotteryCode) { return ""; }
        public void SetLastDraw(string lotteryCode, string drawNumber) { }
        public int GetBetRecordLine(string lotteryCode) { return 0; }
        public void SetBetRecordLine(string lotteryCode, int line) { }
        public int GetDecisionLine(string lotteryCode) { return 0; }
        public void SetDecisionLine(string lotteryCode, int line) { }
        public string GetRuntimeHash(string lotteryCode) { return ""; }
        public void SetRuntimeHash(string lotteryCode, string hash) { }
    }
}
