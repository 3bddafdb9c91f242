/*
 * Keeps an append-only log of per-draw decision records, one JSON object per line, and reads
 * recent records back. Append serializes a record with ToJsonLine and appends it. It then prunes
 * the file, first by age through DataLogRetention and then by size or line count in TrimIfNeeded.
 * LoadRecent scans the file from the end, rebuilds records with TryParseLine, filters them and
 * returns them ordered by draw number. Both public methods take the same per-instance lock, so
 * appends, trims and reads on one instance never interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LotteryMonitor
{
    /// <summary>
    /// 决策历史 JSONL 为 append-only；定期整理避免工具性能下降。
    /// 整理策略：超过 MaxFileBytes 或 MaxLines 时只保留最近 TrimToLines 行；超过 MaxFileBytes 时另按行均字节数缩到其 TrimToLines/MaxLines。
    /// </summary>
    internal sealed class DynamicDecisionHistory
    {
        /// <summary>
        /// Limits and trim target: once the file passes MaxLines lines or MaxFileBytes bytes, it is
        /// cut to at most TrimToLines lines, so about 6000 more appends pass before the line limit
        /// is reached again.
        /// </summary>
        public const int MaxLines = 30000;
        public const int TrimToLines = 24000;
        public const long MaxFileBytes = 8 * 1024 * 1024; // 8 MB

        /// <summary>
        /// Resolved once from the root directory; every access through this instance happens under
        /// _lock.
        /// </summary>
        private readonly string _path;
        private readonly object _lock = new object();

        public DynamicDecisionHistory(string rootDir)
        {
            _path = AppDataStore.DecisionHistoryPath(rootDir);
        }

        public void Append(DynamicDecisionRecord record)
        {
            // Records without a draw number are never written, which matches LoadRecent skipping
            // such lines.
            if (record == null || string.IsNullOrWhiteSpace(record.DrawNumber)) return;
            lock (_lock)
            {
                try
                {
                    string dir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.AppendAllText(_path, record.ToJsonLine() + Environment.NewLine, Encoding.UTF8);
                    // Age pruning runs before the size check, so TrimIfNeeded measures the already
                    // shortened file; both run on every append while the lock is still held.
                    DataLogRetention.TrimJsonlByAge(_path, DataLogRetention.RetentionDays);
                    TrimIfNeeded();
                }
                catch
                {
                    // 决策历史是辅助数据：磁盘/权限异常不能影响开奖主流程
                }
            }
        }

        /// <summary>文件过大或行数过多时：从尾部保留最近 TrimToLines 行（过大时按字节比例保留更少）。</summary>
        private void TrimIfNeeded()
        {
            try
            {
                if (!File.Exists(_path)) return;
                var fi = new FileInfo(_path);
                var lines = File.ReadAllLines(_path, Encoding.UTF8);
                // The file is left alone only when both the byte limit and the line limit hold.
                if (fi.Length <= MaxFileBytes && lines.Length <= MaxLines) return;
                // A line overflow alone keeps the newest TrimToLines lines; for example, 30,001
                // lines become the last 24,000.
                int keep = Math.Min(TrimToLines, lines.Length);
                // The byte rule aims for about 80% of MaxFileBytes using the average line size.
                // Example: 20,000 lines in 10 MB gives 20,000 × 6.4 MB / 10 MB = 12,800, so the
                // newest 12,800 lines (about 6.4 MB) are kept.
                if (fi.Length > MaxFileBytes)
                    keep = Math.Min(keep, (int)(lines.Length * (MaxFileBytes * (double)TrimToLines / MaxLines) / fi.Length));
                var tail = new string[keep];
                Array.Copy(lines, lines.Length - keep, tail, 0, keep);
                // The file is overwritten with the kept tail, oldest surviving line first.
                File.WriteAllLines(_path, tail, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns up to maxRecords of the newest matching records. A null or empty lotteryCode or
        /// profileName disables that filter, and both comparisons ignore case.
        /// </summary>
        public List<DynamicDecisionRecord> LoadRecent(string lotteryCode, string profileName = null, int maxRecords = 200, int retentionDays = DataLogRetention.RetentionDays)
        {
            var result = new List<DynamicDecisionRecord>();
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(_path)) return result;
                    // A retentionDays value below 1 is raised to 1, so records from the last day
                    // are always eligible.
                    DateTime cutoff = DateTime.Now.AddDays(-Math.Max(1, retentionDays));
                    string[] lines = File.ReadAllLines(_path, Encoding.UTF8);
                    // Walking backwards makes the cap keep the newest lines. With maxRecords of 0
                    // or less, the loop never runs and the list comes back empty.
                    for (int i = lines.Length - 1; i >= 0 && result.Count < maxRecords; i--)
                    {
                        string line = lines[i];
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        DynamicDecisionRecord rec = TryParseLine(line);
                        if (rec == null || string.IsNullOrWhiteSpace(rec.DrawNumber)) continue;
                        if (!string.IsNullOrEmpty(lotteryCode) && !string.Equals(rec.LotteryCode, lotteryCode, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.IsNullOrEmpty(profileName) && !string.Equals(rec.ProfileName, profileName, StringComparison.OrdinalIgnoreCase)) continue;
                        DateTime ts;
                        // Only a timestamp that parses under the current culture and is older than
                        // the cutoff excludes a record; a missing or unparseable timestamp keeps
                        // it.
                        if (!string.IsNullOrEmpty(rec.Timestamp) && DateTime.TryParse(rec.Timestamp, out ts) && ts < cutoff)
                            continue;
                        result.Add(rec);
                    }
                }
                catch
                {
                    // 决策历史读取失败不能影响动态开奖主流程
                }
            }
            // Ordinal string order, so '1005' precedes '1006'; draw numbers of equal digit length
            // sort as their numeric values would.
            result.Sort((a, b) => string.Compare(a?.DrawNumber, b?.DrawNumber, StringComparison.Ordinal));
            return result;
        }

        /// <summary>
        /// Each key is looked up on its own, so field order in the line does not matter. Absent
        /// keys fall back to empty strings, 0 or false, and any exception yields null, which
        /// LoadRecent skips.
        /// </summary>
        internal static DynamicDecisionRecord TryParseLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            try
            {
                DynamicDecisionRecord r = new DynamicDecisionRecord();
                r.Timestamp = JsonHelper.GetString(line, "ts", "");
                r.ProfileName = JsonHelper.GetString(line, "profile", "");
                r.LotteryCode = JsonHelper.GetString(line, "lottery", "");
                r.DrawNumber = JsonHelper.GetString(line, "draw", "");
                r.HitCount = JsonHelper.GetInt(line, "hit_count", 0);
                r.TrackCount = JsonHelper.GetInt(line, "track_count", 0);
                r.CycleCount = JsonHelper.GetInt(line, "cycle", 0);
                r.CycleMax = JsonHelper.GetInt(line, "cycle_max", 0);
                r.CycleReset = JsonHelper.GetBool(line, "cycle_reset", false);
                // Reads at most 3 scheme-order entries and 8 hit counts; shorter arrays stay short
                // here.
                r.SchemeOrder = LoadIntArray(line, "scheme_order", 3);
                r.HitCounts = LoadIntArray(line, "hit_counts", 8);
                r.ArenaGlobal = JsonHelper.GetString(line, "arena_global", "");
                r.ArenaScore = JsonHelper.GetInt(line, "arena_score", 0);
                r.ArenaMaxScore = JsonHelper.GetInt(line, "arena_max", 0);
                r.AiEnabled = JsonHelper.GetBool(line, "ai_enabled", false);
                r.ListSticky = JsonHelper.GetString(line, "list_sticky", "");
                r.ListStickyConsecutiveMiss = JsonHelper.GetInt(line, "list_sticky_miss", 0);
                r.TierChanges = JsonHelper.GetString(line, "tier_changes", "");
                return r;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the first "key": [ ... ] match, ignoring case, and keeps up to expectedLen entries
        /// that parse as integers. For example, [2, x, 0, 1, 5] with expectedLen 3 gives [2, 0, 1].
        /// A missing key yields an empty array rather than null.
        /// </summary>
        private static int[] LoadIntArray(string json, string key, int expectedLen)
        {
            var m = System.Text.RegularExpressions.Regex.Match(json ?? "", "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\\[([^\\]]*)\\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return new int[0];
            string[] parts = m.Groups[1].Value.Split(',');
            List<int> buf = new List<int>(expectedLen);
            for (int i = 0; i < parts.Length && buf.Count < expectedLen; i++)
            {
                int v;
                if (int.TryParse(parts[i].Trim(), out v)) buf.Add(v);
            }
            return buf.ToArray();
        }
    }

    /// <summary>
    /// One history entry; each field maps to one JSON key in both ToJsonLine and TryParseLine, so a
    /// new field needs an entry in both.
    /// </summary>
    internal sealed class DynamicDecisionRecord
    {
        public string Timestamp;
        public string ProfileName;
        public string LotteryCode;
        public string DrawNumber;
        public int HitCount;
        public int TrackCount;
        public int CycleCount;
        public int CycleMax;
        public bool CycleReset;
        public int[] SchemeOrder;
        public int[] HitCounts;
        public string ArenaGlobal;
        public int ArenaScore;
        public int ArenaMaxScore;
        public bool AiEnabled;
        public string TierChanges;
        public string ListSticky;
        public int ListStickyConsecutiveMiss;

        /// <summary>
        /// Builds one JSON object whose separators contain no line breaks; null strings are written
        /// as empty strings.
        /// </summary>
        public string ToJsonLine()
        {
            StringBuilder sb = new StringBuilder(512);
            sb.Append('{');
            // 读取方用宽松正则（TryParseLine）按字段名取，顺序无关。
            AppendStringField(sb, "ts", Timestamp ?? "", true);
            AppendStringField(sb, "profile", ProfileName ?? "", false);
            AppendStringField(sb, "lottery", LotteryCode ?? "", false);
            AppendStringField(sb, "draw", DrawNumber ?? "", false);
            AppendIntField(sb, "hit_count", HitCount);
            AppendIntField(sb, "track_count", TrackCount);
            AppendIntField(sb, "cycle", CycleCount);
            AppendIntField(sb, "cycle_max", CycleMax);
            AppendBoolField(sb, "cycle_reset", CycleReset);
            AppendIntArrayField(sb, "scheme_order", SchemeOrder);
            AppendIntArrayField(sb, "hit_counts", HitCounts);
            AppendStringField(sb, "arena_global", ArenaGlobal ?? "", false);
            AppendIntField(sb, "arena_score", ArenaScore);
            AppendIntField(sb, "arena_max", ArenaMaxScore);
            AppendBoolField(sb, "ai_enabled", AiEnabled);
            AppendStringField(sb, "list_sticky", ListSticky ?? "", false);
            AppendIntField(sb, "list_sticky_miss", ListStickyConsecutiveMiss);
            AppendStringField(sb, "tier_changes", TierChanges ?? "", false);
            sb.Append('}');
            return sb.ToString();
        }

        private static void AppendStringField(StringBuilder sb, string key, string value, bool first = false)
        {
            if (!first) sb.Append(',');
            sb.Append('"').Append(key).Append("\":\"").Append(JsonHelper.Escape(value)).Append('"');
        }

        private static void AppendIntField(StringBuilder sb, string key, int value)
        {
            sb.Append(',').Append('"').Append(key).Append("\":").Append(value);
        }

        /// <summary>
        /// 布尔字段按 JSON 字面量 true/false 写出。
        /// </summary>
        private static void AppendBoolField(StringBuilder sb, string key, bool value)
        {
            sb.Append(',').Append('"').Append(key).Append("\":").Append(value ? "true" : "false");
        }

        /// <summary>
        /// 数组字段用 AppSettings.FormatIntArrayJson 写出；为 null 时写空数组。
        /// </summary>
        private static void AppendIntArrayField(StringBuilder sb, string key, int[] values)
        {
            sb.Append(',').Append('"').Append(key).Append("\":");
            sb.Append(AppSettings.FormatIntArrayJson(values ?? new int[0]));
        }
    }
}
