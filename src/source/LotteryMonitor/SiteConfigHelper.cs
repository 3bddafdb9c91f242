using System;

namespace LotteryMonitor
{
    internal static class SiteConfigHelper
    {
        public static void EnsureSiteUrls(AppSettings settings) { }
        public static void SyncMonitorJson(string rootDir, AppSettings settings) { }
        public static string DeriveWebsiteBaseFromServerUrl(string serverUrl) { return ""; }
    }
}
