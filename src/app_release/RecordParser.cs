using System.Collections.Generic;

namespace LotteryMonitor
{
    internal static class RecordParser
    {
        public static List<DrawRecord> ParseRecords(string json) { return new List<DrawRecord>(); }
        public static string BuildCacheJson(ProfileConfig profile, List<DrawRecord> records) { return ""; }
        public static string BuildDbJson(ProfileConfig profile, List<DrawRecord> records, bool includeLocalMeta) { return ""; }
    }
}
