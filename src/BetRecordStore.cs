/*
 * Persists per-position bet records as JSON Lines, one file per lottery code, and reads them back
 * for display, summaries and CSV export. BetPositionRecord turns one record into a fixed-key JSON
 * line and back, using JsonHelper for quoting and key lookup. BetRecordStore appends a whole
 * draw's records in one write and refuses a draw number already in the file. It caches a per-file
 * set of draw numbers against the file length, so the file is rescanned only after its length
 * changes. Readers walk the file from its last line backwards, so append order stands for
 * newest-first, and every read or write of the records file happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LotteryMonitor
{
    /// <summary>每期每位置的 8 码下注与判中记录（bet_records_*.jsonl 的一行）。</summary>
    internal sealed class BetPositionRecord
    {
        public string Timestamp, ProfileName, LotteryCode, DrawNumber;
        public int Position;
        public string EightCodes;
        public int CenterBall, ActualBall;
        public bool Hit;
        public int Round;
        public string TierName;
        public int RoundAfter;
        public string TierAfterName, SchemeWindow;

        /// <summary>次轮：行状态已按本期结果更新，未中档数 0..2 对应第 1..3 轮。</summary>
        public static int ComputeNextRound(bool hit, int missStreakAfter) { return Math.Max(0, Math.Min(2, missStreakAfter)) + 1; }
        /// <summary>
        /// Values of 1 and above are returned unchanged and anything lower is raised by one, e.g. 0
        /// becomes 1 and -1 becomes 0.
        /// </summary>
        public static int ToDisplayRank(int position) { return position >= 1 ? position : position + 1; }
        /// <summary>
        /// Zero or negative values, including the 0 that TryParseLine uses when "actual" is
        /// missing, display as "-".
        /// </summary>
        public static string FormatActualBall(int actualBall) { return actualBall > 0 ? actualBall.ToString() : "-"; }

        /// <summary>
        /// Every key is written on every line in a fixed order, with null strings as "" and Hit as
        /// a bare true/false. The key names must match the ones TryParseLine reads back, and
        /// GetDrawSet also depends on "draw".
        /// </summary>
        public string ToJsonLine()
        {
            var sb = new StringBuilder(256);
            sb.Append("{\"ts\":").Append(JsonHelper.Quote(Timestamp ?? ""));
            sb.Append(",\"profile\":").Append(JsonHelper.Quote(ProfileName ?? ""));
            sb.Append(",\"lottery\":").Append(JsonHelper.Quote(LotteryCode ?? ""));
            sb.Append(",\"draw\":").Append(JsonHelper.Quote(DrawNumber ?? ""));
            sb.Append(",\"position\":").Append(Position);
            sb.Append(",\"codes\":").Append(JsonHelper.Quote(EightCodes ?? ""));
            sb.Append(",\"center\":").Append(CenterBall);
            sb.Append(",\"actual\":").Append(ActualBall);
            sb.Append(",\"hit\":").Append(Hit ? "true" : "false");
            sb.Append(",\"round\":").Append(Round);
            sb.Append(",\"tier\":").Append(JsonHelper.Quote(TierName ?? ""));
            sb.Append(",\"round_after\":").Append(RoundAfter);
            sb.Append(",\"tier_after\":").Append(JsonHelper.Quote(TierAfterName ?? ""));
            sb.Append(",\"window\":").Append(JsonHelper.Quote(SchemeWindow ?? ""));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for blank lines, for lines with no non-blank "draw" value, and for any
        /// exception from the lookups, so callers simply skip bad lines. Missing numeric keys fall
        /// back to 0, except round and round_after, which fall back to 1.
        /// </summary>
        public static BetPositionRecord TryParseLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            try
            {
                string draw = JsonHelper.GetString(line, "draw", "");
                if (string.IsNullOrWhiteSpace(draw)) return null;
                return new BetPositionRecord
                {
                    Timestamp = JsonHelper.GetString(line, "ts", ""),
                    ProfileName = JsonHelper.GetString(line, "profile", ""),
                    LotteryCode = JsonHelper.GetString(line, "lottery", ""),
                    DrawNumber = draw,
                    Position = JsonHelper.GetInt(line, "position", 0),
                    EightCodes = JsonHelper.GetString(line, "codes", ""),
                    CenterBall = JsonHelper.GetInt(line, "center", 0),
                    ActualBall = JsonHelper.GetInt(line, "actual", 0),
                    Hit = JsonHelper.GetBool(line, "hit", false),
                    Round = JsonHelper.GetInt(line, "round", 1),
                    TierName = JsonHelper.GetString(line, "tier", ""),
                    RoundAfter = JsonHelper.GetInt(line, "round_after", 1),
                    TierAfterName = JsonHelper.GetString(line, "tier_after", ""),
                    SchemeWindow = JsonHelper.GetString(line, "window", "")
                };
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// data/bet_records_&lt;彩种&gt;.jsonl：只追加、一行一个 JSON（云同步按行号续传，故不整理文件头）；
    /// 按期号去重，读取时按天数过滤。
    /// </summary>
    internal sealed class BetRecordStore
    {
        private readonly string _rootDir;
        private readonly object _lock = new object();
        // 每彩种已写入的期号；文件长度变化（如导入追加）时重读。
        private readonly Dictionary<string, HashSet<string>> _draws = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the file length seen when a path's cached draw set was built or last appended to.
        /// A different current length forces a rescan.
        /// </summary>
        private readonly Dictionary<string, long> _knownLength = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public BetRecordStore(string rootDir)
        {
            _rootDir = rootDir;
        }

        /// <summary>
        /// Blank or null codes all share the UNKNOWN file. Other codes are trimmed, so " ABC " and
        /// "ABC" map to the same file.
        /// </summary>
        public static string GetFilePath(string rootDir, string lotteryCode)
        {
            string code = string.IsNullOrWhiteSpace(lotteryCode) ? "UNKNOWN" : lotteryCode.Trim();
            return Path.Combine(AppDataStore.GetDataDirectory(rootDir), AppDataStore.BetRecordsFilePrefix + code + ".jsonl");
        }

        /// <summary>
        /// An empty draw number is never reported as present. Draw numbers are matched ordinally,
        /// so case matters even though paths are compared case-insensitively.
        /// </summary>
        public bool HasDraw(string lotteryCode, string drawNumber)
        {
            if (string.IsNullOrEmpty(drawNumber)) return false;
            lock (_lock)
            {
                return GetDrawSet(lotteryCode).Contains(drawNumber);
            }
        }

        /// <summary>
        /// Callers must hold _lock, because this reads and writes both caches. Example: with a
        /// cached length of 1200 and a file still 1200 bytes long, the cached set is returned.
        /// After an import appends and the file is 1800 bytes, all lines are reread and the set is
        /// replaced. Lines without a draw value are skipped.
        /// </summary>
        private HashSet<string> GetDrawSet(string lotteryCode)
        {
            string path = GetFilePath(_rootDir, lotteryCode);
            // A missing file counts as length 0, which also satisfies a cached length of 0.
            long length = File.Exists(path) ? new FileInfo(path).Length : 0;
            HashSet<string> set;
            long known;
            if (_draws.TryGetValue(path, out set) && _knownLength.TryGetValue(path, out known) && known == length)
                return set;
            set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                if (length > 0)
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string draw = JsonHelper.GetString(line, "draw", "");
                        if (draw.Length > 0) set.Add(draw);
                    }
                }
            }
            catch
            {
                _draws.Remove(path); // 读不到时不缓存，下次重读
                return set;
            }
            _draws[path] = set;
            _knownLength[path] = length;
            return set;
        }

        /// <summary>
        /// The drawNumber argument, not the records' own DrawNumber values, is what gets checked
        /// and recorded. All non-null records go out in one append call; null entries are skipped.
        /// </summary>
        public void SaveDrawBatch(string lotteryCode, string drawNumber, List<BetPositionRecord> records)
        {
            if (records == null || records.Count == 0 || string.IsNullOrEmpty(drawNumber)) return;
            lock (_lock)
            {
                try
                {
                    HashSet<string> set = GetDrawSet(lotteryCode);
                    // If the draw is already in the file nothing is written, so processing the
                    // same draw twice does not double its rows.
                    if (set.Contains(drawNumber)) return;
                    var sb = new StringBuilder();
                    foreach (BetPositionRecord r in records)
                    {
                        if (r != null) sb.Append(r.ToJsonLine()).Append('\n');
                    }
                    string path = GetFilePath(_rootDir, lotteryCode);
                    // The data directory may not exist before the first save.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The text is written without a byte-order mark, so appended lines begin
                    // directly with JSON.
                    File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
                    set.Add(drawNumber);
                    // Recording the new length stops the next GetDrawSet from rescanning a file
                    // this method has just written.
                    _knownLength[path] = new FileInfo(path).Length;
                }
                catch
                {
                    // 下注记录是辅助数据：磁盘/权限异常不能影响开奖主流程
                }
            }
        }

        /// <summary>
        /// Walks the records newest-first and stops once maxRecords are collected, so a maxRecords
        /// of 0 or less returns an empty list. A null or empty profileName matches every profile,
        /// and a null drawFilter matches every draw. Records whose timestamp is missing or cannot
        /// be parsed are kept, not dropped.
        /// </summary>
        public List<BetPositionRecord> LoadRecent(string lotteryCode, string profileName, int maxRecords, string drawFilter, int recentDays = 7)
        {
            var result = new List<BetPositionRecord>();
            // recentDays below 1 is treated as 1. Example: with 7 at noon, records stamped before
            // noon seven days earlier are skipped.
            DateTime cutoff = DateTime.Now.AddDays(-Math.Max(1, recentDays));
            foreach (BetPositionRecord r in ReadNewestFirst(lotteryCode))
            {
                if (result.Count >= maxRecords) break;
                if (!string.IsNullOrEmpty(profileName) && !string.Equals(r.ProfileName, profileName, StringComparison.OrdinalIgnoreCase)) continue;
                if (drawFilter != null && r.DrawNumber != drawFilter) continue;
                DateTime ts;
                if (!string.IsNullOrEmpty(r.Timestamp) && DateTime.TryParse(r.Timestamp, out ts) && ts < cutoff) continue;
                result.Add(r);
            }
            return result;
        }

        /// <summary>
        /// Parses lines from last to first and skips lines that cannot be parsed. When lotteryCode
        /// is non-empty, it also skips records whose own lottery field differs (compared
        /// case-insensitively). Exceptions are swallowed, so an unreadable file yields an empty
        /// list.
        /// </summary>
        private List<BetPositionRecord> ReadNewestFirst(string lotteryCode)
        {
            var list = new List<BetPositionRecord>();
            lock (_lock)
            {
                try
                {
                    string path = GetFilePath(_rootDir, lotteryCode);
                    if (!File.Exists(path)) return list;
                    string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                    for (int i = lines.Length - 1; i >= 0; i--)
                    {
                        BetPositionRecord r = BetPositionRecord.TryParseLine(lines[i]);
                        if (r != null && (string.IsNullOrEmpty(lotteryCode) || string.Equals(r.LotteryCode, lotteryCode, StringComparison.OrdinalIgnoreCase)))
                            list.Add(r);
                    }
                }
                catch
                {
                }
            }
            return list;
        }

        /// <summary>新期在前，同期按名次升序。</summary>
        public static void SortForDisplay(List<BetPositionRecord> records)
        {
            if (records == null) return;
            records.Sort((a, b) =>
            {
                // Draw numbers are compared ordinally in descending order, so they sort
                // numerically only when they have the same length: "999" sorts ahead of "1000". A
                // null record counts as a null draw with position 0.
                int c = string.Compare(b?.DrawNumber, a?.DrawNumber, StringComparison.Ordinal);
                return c != 0 ? c : (a?.Position ?? 0).CompareTo(b?.Position ?? 0);
            });
        }

        /// <summary>最近 maxRecords 条按轮次统计中/未中；第3轮没中 = 整轮三期全未中。</summary>
        public string BuildRoundMissSummary(string lotteryCode, int maxRecords)
        {
            // Unlike LoadRecent, no day or profile filter is applied: the newest maxRecords lines
            // of this lottery's file are counted.
            List<BetPositionRecord> records = ReadNewestFirst(lotteryCode);
            if (records.Count > maxRecords) records.RemoveRange(maxRecords, records.Count - maxRecords);
            if (records.Count == 0) return "暂无下注记录";
            var hits = new int[4];
            var misses = new int[4];
            foreach (BetPositionRecord r in records)
            {
                // Rounds are clamped into 1..3, so round 0 counts as round 1 and round 5 as round
                // 3. Index 0 of both arrays stays unused.
                int round = Math.Max(1, Math.Min(3, r.Round));
                if (r.Hit) hits[round]++;
                else misses[round]++;
            }
            var sb = new StringBuilder();
            sb.Append("近").Append(records.Count).Append("条：");
            for (int round = 1; round <= 3; round++)
            {
                if (round > 1) sb.Append(" · ");
                sb.Append("第").Append(round).Append("轮 中").Append(hits[round]).Append("/未中").Append(misses[round]);
            }
            sb.Append("（第3轮没中 ").Append(misses[3]).Append(" 次）");
            return sb.ToString();
        }

        /// <summary>
        /// Exports the records of every profile from the last recentDays days, sorted newest draw
        /// first. Returns false when there is nothing to export or the write fails.
        /// </summary>
        public bool ExportCsv(string lotteryCode, string filePath, int recentDays)
        {
            List<BetPositionRecord> records = LoadRecent(lotteryCode, null, int.MaxValue, null, recentDays);
            if (records.Count == 0) return false;
            SortForDisplay(records);
            var sb = new StringBuilder();
            sb.Append("期号,名次,8码,中心,开出,判中,轮次,次轮,档位,次档,窗口,时间\r\n");
            foreach (BetPositionRecord r in records)
            {
                // The eight codes are stripped of quotes and written as a quoted ="..." formula,
                // so spreadsheet programs keep them as text with leading zeros intact. A center
                // ball of 0 or less shows as "-", and the next round is shown as at least 1.
                sb.Append(Csv(r.DrawNumber)).Append(',')
                    .Append(BetPositionRecord.ToDisplayRank(r.Position)).Append(',')
                    .Append("\"=\"\"").Append((r.EightCodes ?? "").Replace("\"", "")).Append("\"\"\"").Append(',')
                    .Append(r.CenterBall > 0 ? r.CenterBall.ToString() : "-").Append(',')
                    .Append(BetPositionRecord.FormatActualBall(r.ActualBall)).Append(',')
                    .Append(r.Hit ? "中" : "未中").Append(',')
                    .Append("第").Append(r.Round).Append("轮,")
                    .Append("第").Append(Math.Max(1, r.RoundAfter)).Append("轮,")
                    .Append(Csv(r.TierName)).Append(',')
                    .Append(Csv(r.TierAfterName)).Append(',')
                    .Append(Csv(r.SchemeWindow)).Append(',')
                    .Append(Csv(r.Timestamp)).Append("\r\n");
            }
            try
            {
                // Unlike the JSONL data file, the export carries a UTF-8 byte-order mark so
                // spreadsheet programs detect the encoding.
                File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A field is quoted only when it holds a comma, quote, CR or LF, and inner quotes are
        /// doubled: a"b becomes "a""b" while plain text passes through unchanged. Null becomes
        /// empty.
        /// </summary>
        private static string Csv(string value)
        {
            value = value ?? "";
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
