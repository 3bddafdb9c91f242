using System;

namespace LotteryMonitor
{
    internal sealed class UsageReporter
    {
        public UsageReporter(string usageBaseUrl, string accessToken, string clientId, bool enabled) { }
        public bool IsActive { get { return false; } }
        public void Report(string eventType, string profileName, string lotteryCode, int tabIndex, string tabName, string detail) { }
        public static string EnsureClientId(string existing) { return existing ?? ""; }
    }
}
