using System;

namespace LotteryMonitor
{
    internal static class OpenLotteryFetcher
    {
        public static string FetchCacheJson(ProfileConfig profile, bool fast) { return null; }
    }
}
