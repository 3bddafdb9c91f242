using System;

namespace LotteryMonitor
{
    internal static class SiteLotteryFetcher
    {
        public static string FetchCacheJson(ProfileConfig profile, bool fast) { return null; }
    }
}
