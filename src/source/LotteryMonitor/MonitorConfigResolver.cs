using System;

namespace LotteryMonitor
{
    internal static class MonitorConfigResolver
    {
        public static string Resolve(string rootDir, AppSettings settings) { return ""; }
        public static string NormalizeUsageBaseUrl(string url) { return ""; }
    }
}
