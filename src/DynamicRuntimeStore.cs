/*
 * Persists the dynamic algorithm's runtime state as one JSON file per lottery code and reads it
 * back. Save turns a snapshot into JSON with BuildJson and hands it to
 * AtomicFileIo.WriteAllTextAtomic. Load reads the file with ReadAllTextShared and rebuilds a
 * snapshot with Parse. Both run under one lock per store instance and swallow errors: Save
 * silently skips the write, and Load returns null.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    /// <summary>
    /// 保存动态算法运行态：循环计数器、三方案顺序、各方案漏号计数器。
    /// 决策历史 JSONL 只追加，不作为恢复运行态的数据源。
    /// </summary>
    internal sealed class DynamicRuntimeStore
    {
        private readonly string _rootDir;
        private readonly object _lock = new object();

        public DynamicRuntimeStore(string rootDir)
        {
            _rootDir = rootDir ?? "";
            AppDataStore.EnsureReady(_rootDir);
        }

        public static string GetStatePath(string rootDir, string lotteryCode)
        {
            // A blank code maps to dynamic_runtime_UNKNOWN.json, and other codes are trimmed, so '
            // ABC ' and 'ABC' share one file. Save never writes the UNKNOWN file because it
            // rejects blank codes.
            string code = string.IsNullOrWhiteSpace(lotteryCode) ? "UNKNOWN" : lotteryCode.Trim();
            return Path.Combine(AppDataStore.GetDataDirectory(rootDir), "dynamic_runtime_" + code + ".json");
        }

        public DynamicRuntimeSnapshot Load(string lotteryCode)
        {
            lock (_lock)
            {
                string path = GetStatePath(_rootDir, lotteryCode);
                // Null means no usable state: the file is missing, unreadable or empty.
                if (!File.Exists(path)) return null;
                try
                {
                    string json = AtomicFileIo.ReadAllTextShared(path, Encoding.UTF8);
                    return Parse(json, lotteryCode);
                }
                catch
                {
                    return null;
                }
            }
        }

        public void Save(DynamicRuntimeSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.LotteryCode)) return;
            lock (_lock)
            {
                try
                {
                    string path = GetStatePath(_rootDir, snapshot.LotteryCode);
                    // 运行态原子写入，避免崩溃边界上读到截断文件。
                    AtomicFileIo.WriteAllTextAtomic(path, BuildJson(snapshot), null);
                }
                catch
                {
                }
            }
        }

        private static string BuildJson(DynamicRuntimeSnapshot snap)
        {
            StringBuilder sb = new StringBuilder(512);
            sb.Append("{\n  \"version\": 1,\n");
            sb.Append("  \"lottery_code\": \"").Append(JsonHelper.Escape(snap.LotteryCode)).Append("\",\n");
            // Null arrays are replaced when saving: the default scheme order, ten zero miss
            // streaks, eight zero hit counts and an empty sticky order.
            sb.Append("  \"scheme_order\": ").Append(AppSettings.FormatIntArrayJson(snap.SchemeOrder ?? StatsAnalysis.CreateDefaultDynamicSchemeOrder())).Append(",\n");
            // Counters are clamped to at least 0 when written; ListStickyKind is written
            // unchanged, so its -1 default round-trips.
            sb.Append("  \"cycle_count\": ").Append(Math.Max(0, snap.CycleCount)).Append(",\n");
            sb.Append("  \"last_draw\": \"").Append(JsonHelper.Escape(snap.LastDraw ?? "")).Append("\",\n");
            sb.Append("  \"miss_streaks\": ").Append(AppSettings.FormatIntArrayJson(snap.MissStreaks ?? new int[10])).Append(",\n");
            sb.Append("  \"hit_counts\": ").Append(AppSettings.FormatIntArrayJson(snap.HitCounts ?? new int[8])).Append(",\n");
            sb.Append("  \"list_sticky_kind\": ").Append(snap.ListStickyKind).Append(",\n");
            // An empty sticky order reads back as null, because Parse requires exactly three
            // entries.
            sb.Append("  \"list_sticky_dynamic_order\": ").Append(AppSettings.FormatIntArrayJson(snap.ListStickyDynamicOrder ?? new int[0])).Append(",\n");
            sb.Append("  \"list_sticky_full_hit\": ").Append(Math.Max(0, snap.ListStickyFullHitCount)).Append(",\n");
            sb.Append("  \"list_sticky_hit9_plus\": ").Append(Math.Max(0, snap.ListStickyHit9PlusCount)).Append(",\n");
            sb.Append("  \"list_sticky_hit8_plus\": ").Append(Math.Max(0, snap.ListStickyHit8PlusCount)).Append(",\n");
            sb.Append("  \"list_sticky_consecutive_miss\": ").Append(Math.Max(0, snap.ListStickyConsecutiveMiss)).Append("\n}");
            return sb.ToString();
        }

        /// <summary>
        /// The version field is ignored. A missing lottery_code falls back to the code the caller
        /// asked for. Arrays of the wrong length load as null, and a scheme order rejected by
        /// StatsAnalysis.IsValidDynamicSchemeOrder is nulled too, so callers must handle null
        /// arrays.
        /// </summary>
        private static DynamicRuntimeSnapshot Parse(string json, string expectedLotteryCode)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            DynamicRuntimeSnapshot snap = new DynamicRuntimeSnapshot();
            snap.LotteryCode = JsonHelper.GetString(json, "lottery_code", expectedLotteryCode ?? "");
            snap.SchemeOrder = LoadIntArray(json, "scheme_order", 3);
            snap.CycleCount = JsonHelper.GetInt(json, "cycle_count", 0);
            snap.LastDraw = JsonHelper.GetString(json, "last_draw", "");
            snap.MissStreaks = LoadIntArray(json, "miss_streaks", 10);
            snap.HitCounts = LoadIntArray(json, "hit_counts", 8);
            snap.ListStickyKind = JsonHelper.GetInt(json, "list_sticky_kind", -1);
            snap.ListStickyDynamicOrder = LoadIntArray(json, "list_sticky_dynamic_order", 3);
            snap.ListStickyFullHitCount = JsonHelper.GetInt(json, "list_sticky_full_hit", 0);
            snap.ListStickyHit9PlusCount = JsonHelper.GetInt(json, "list_sticky_hit9_plus", 0);
            snap.ListStickyHit8PlusCount = JsonHelper.GetInt(json, "list_sticky_hit8_plus", 0);
            snap.ListStickyConsecutiveMiss = JsonHelper.GetInt(json, "list_sticky_consecutive_miss", 0);
            if (!StatsAnalysis.IsValidDynamicSchemeOrder(snap.SchemeOrder)) snap.SchemeOrder = null;
            return snap;
        }

        /// <summary>
        /// Uses the same match as the history reader but is strict: it needs exactly expectedLen
        /// integers after skipping unparseable entries and ignores any extra ones. With expectedLen
        /// 3, [1, 2] gives null, while [1, a, 2, 3] and [1, 2, 3, 4] both give [1, 2, 3].
        /// </summary>
        private static int[] LoadIntArray(string json, string key, int expectedLen)
        {
            var m = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[([^\\]]*)\\]", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string[] parts = m.Groups[1].Value.Split(',');
            int[] buf = new int[expectedLen];
            int n = 0;
            for (int i = 0; i < parts.Length && n < expectedLen; i++)
            {
                int v;
                if (int.TryParse(parts[i].Trim(), out v)) buf[n++] = v;
            }
            if (n != expectedLen) return null;
            return buf;
        }
    }

    /// <summary>
    /// Mutable runtime state passed between the algorithm and the store; BuildJson fills null
    /// arrays with defaults, and Parse may return them as null.
    /// </summary>
    internal sealed class DynamicRuntimeSnapshot
    {
        public string LotteryCode = "";
        public int[] SchemeOrder;
        public int CycleCount;
        public string LastDraw = "";
        public int[] MissStreaks;
        public int[] HitCounts;
        public int ListStickyKind = -1;
        public int[] ListStickyDynamicOrder;
        public int ListStickyFullHitCount;
        public int ListStickyHit9PlusCount;
        public int ListStickyHit8PlusCount;
        public int ListStickyConsecutiveMiss;
    }
}
