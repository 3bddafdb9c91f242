/*
 * Stores each lottery's draw records in its own .db file under the app data directory, plus one
 * shared last_sync.json holding a sync time per lottery code. Load and MergeAndSave parse the file
 * through RecordParser and backfill SavedAtMs. They drop records older than seven days by their
 * best known time and write back atomically. MergeAndSave also merges incoming records by draw
 * number. Every file operation runs under one per-instance lock, so two instances pointing at the
 * same directory are not serialized against each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    internal sealed class DrawRecord
    {
        public string DrawNumber;
        public string TimeText;
        public long DrawTimeMs;
        /// <summary>
        /// DateTime.MinValue here means the draw time is unknown; the code then falls back to
        /// DrawTimeMs, SavedAtMs or TimeText.
        /// </summary>
        public DateTime DrawTimeLocal;
        /// <summary>
        /// Unix milliseconds of first save. When zero, it is filled from DrawTimeMs or the current
        /// time, and it is kept from the stored copy on merge.
        /// </summary>
        public long SavedAtMs;
        public List<string> Numbers = new List<string>();
    }

    internal sealed class DrawRecordDatabase
    {
        public const int RetentionDays = 7;
        private readonly string _dbDir;
        private readonly object _lock = new object();

        public DrawRecordDatabase(string rootDir)
        {
            AppDataStore.EnsureReady(rootDir);
            _dbDir = AppDataStore.GetDataDirectory(rootDir);
        }

        public void EnsureReady()
        {
            if (!Directory.Exists(_dbDir)) Directory.CreateDirectory(_dbDir);
        }

        public DateTime GetFileLastWriteTimeUtc(string lotteryCode)
        {
            try
            {
                var path = DbPath(lotteryCode);
                if (!File.Exists(path)) return DateTime.MinValue;
                return File.GetLastWriteTimeUtc(path);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        private string DbPath(string lotteryCode)
        {
            // The code is used as the file name unchanged, so each lottery code maps to one file.
            return Path.Combine(_dbDir, lotteryCode + ".db");
        }

        public List<DrawRecord> Load(string lotteryCode)
        {
            lock (_lock)
            {
                var path = DbPath(lotteryCode);
                if (!File.Exists(path)) return new List<DrawRecord>();

                string text = AtomicFileIo.ReadAllTextShared(path, Encoding.UTF8);
                var records = RecordParser.ParseRecords(text);
                long nowMs = ToUnixMs(DateTime.Now);
                // Timestamps are filled before purging so that records without any time get the
                // current time and are not dropped as expired.
                foreach (var r in records) EnsureRecordTimestamp(r, nowMs);
                if (PurgeExpired(records))
                {
                    // The file is rewritten only when purging removed something, and records come
                    // back in file order.
                    WriteRecords(path, lotteryCode, records);
                }
                return records;
            }
        }

        public List<DrawRecord> MergeAndSave(ProfileConfig profile, IEnumerable<DrawRecord> incoming)
        {
            lock (_lock)
            {
                var code = profile.LotteryCode;
                var path = DbPath(code);
                var byDraw = new Dictionary<string, DrawRecord>();
                if (File.Exists(path))
                {
                    foreach (var r in RecordParser.ParseRecords(File.ReadAllText(path, Encoding.UTF8)))
                    {
                        // A draw number repeated in the file keeps its last occurrence.
                        if (!string.IsNullOrEmpty(r.DrawNumber)) byDraw[r.DrawNumber] = r;
                    }
                }
                long nowMs = ToUnixMs(DateTime.Now);
                foreach (var r in (incoming ?? Enumerable.Empty<DrawRecord>()))
                {
                    if (string.IsNullOrEmpty(r.DrawNumber)) continue;
                    DrawRecord existing;
                    if (byDraw.TryGetValue(r.DrawNumber, out existing))
                    {
                        // Incoming data wins, with gaps filled from the stored copy.
                        byDraw[r.DrawNumber] = MergeRecord(existing, r);
                    }
                    else
                    {
                        if (r.SavedAtMs <= 0) r.SavedAtMs = nowMs;
                        byDraw[r.DrawNumber] = r;
                    }
                }
                var list = byDraw.Values.ToList();
                list.Sort((a, b) => CompareDrawNumberDesc(a != null ? a.DrawNumber : null, b != null ? b.DrawNumber : null));
                // Same ordering reason as in Load: without a filled SavedAtMs, an untimed record
                // would have MinValue as its time and be purged.
                foreach (var r in list) EnsureRecordTimestamp(r, nowMs);
                PurgeExpired(list);
                // The file is written on every call, even when nothing changed.
                WriteRecords(path, code, list);
                return list;
            }
        }

        private static DrawRecord MergeRecord(DrawRecord existing, DrawRecord incoming)
        {
            if (incoming.DrawTimeLocal == DateTime.MinValue && existing.DrawTimeLocal != DateTime.MinValue)
            {
                incoming.DrawTimeLocal = existing.DrawTimeLocal;
                // DrawTimeMs is borrowed only together with DrawTimeLocal, so a record with its
                // own local time keeps its own millisecond value.
                if (incoming.DrawTimeMs <= 0) incoming.DrawTimeMs = existing.DrawTimeMs;
            }
            if (string.IsNullOrEmpty(incoming.TimeText) && !string.IsNullOrEmpty(existing.TimeText))
            {
                incoming.TimeText = existing.TimeText;
            }
            if (incoming.Numbers == null || incoming.Numbers.Count == 0)
            {
                // The stored list is reused by reference, not copied.
                if (existing.Numbers != null && existing.Numbers.Count > 0) incoming.Numbers = existing.Numbers;
            }
            // SavedAtMs keeps the stored record's first-save time when it has one, so re-merging a
            // draw does not reset its age.
            incoming.SavedAtMs = existing.SavedAtMs > 0 ? existing.SavedAtMs : incoming.SavedAtMs;
            if (incoming.SavedAtMs <= 0) incoming.SavedAtMs = ToUnixMs(DateTime.Now);
            return incoming;
        }

        private static int CompareDrawNumberDesc(string drawA, string drawB)
        {
            decimal a, b;
            // Uses numeric order when both parse, so "1002" comes before "999". Otherwise it uses
            // reversed ordinal string order, under which "999" would lead.
            if (decimal.TryParse(drawA, out a) && decimal.TryParse(drawB, out b))
                return b.CompareTo(a);
            return string.Compare(drawB ?? "", drawA ?? "", StringComparison.Ordinal);
        }

        private bool PurgeExpired(List<DrawRecord> records)
        {
            if (records == null || records.Count == 0) return false;
            var cutoff = DateTime.Now.AddDays(-RetentionDays);
            int before = records.Count;
            // A null record, or one with no usable time, has MinValue as its effective time and is
            // removed.
            records.RemoveAll(r => GetEffectiveTime(r) < cutoff);
            return records.Count != before;
        }

        private static void EnsureRecordTimestamp(DrawRecord record, long nowMs)
        {
            if (record == null || record.SavedAtMs > 0) return;
            if (record.DrawTimeMs > 0) record.SavedAtMs = record.DrawTimeMs;
            else record.SavedAtMs = nowMs;
        }

        private static DateTime GetEffectiveTime(DrawRecord record)
        {
            if (record == null) return DateTime.MinValue;
            // Precedence: parsed local time, then draw milliseconds, then save milliseconds.
            if (record.DrawTimeLocal != DateTime.MinValue) return record.DrawTimeLocal;
            if (record.DrawTimeMs > 0) return FromUnixMs(record.DrawTimeMs);
            if (record.SavedAtMs > 0) return FromUnixMs(record.SavedAtMs);
            return DateTime.MinValue;
        }

        private string SyncMetaPath()
        {
            return Path.Combine(_dbDir, "last_sync.json");
        }

        /// <summary>
        /// 读取最近一次成功同步的时间（按彩种独立记录）。
        /// </summary>
        public DateTime GetLastSyncTime(string lotteryCode)
        {
            lock (_lock)
            {
                var path = SyncMetaPath();
                if (!File.Exists(path) || string.IsNullOrEmpty(lotteryCode)) return DateTime.MinValue;
                var json = File.ReadAllText(path, Encoding.UTF8);
                var value = JsonHelper.GetString(json, lotteryCode, "");
                if (string.IsNullOrEmpty(value)) return DateTime.MinValue;
                DateTime parsed;
                // Parses with the current culture; an unreadable value counts as never synced.
                if (DateTime.TryParse(value, out parsed)) return parsed;
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// 记录最近一次成功同步时间（按彩种独立记录）。
        /// </summary>
        public void SetLastSyncTime(string lotteryCode, DateTime syncTime)
        {
            if (string.IsNullOrEmpty(lotteryCode)) return;
            lock (_lock)
            {
                var path = SyncMetaPath();
                var existing = new Dictionary<string, string>();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path, Encoding.UTF8);
                    // Collects every string-to-string pair in the file, at any depth, as a lottery
                    // entry.
                    var matches = Regex.Matches(json, "\"([^\"]+)\"\\s*:\\s*\"([^\"]*)\"");
                    foreach (Match m in matches)
                    {
                        var key = m.Groups[1].Value;
                        // 跳过非彩种顶层字段（version）
                        if (key == "version") continue;
                        existing[key] = m.Groups[2].Value;
                    }
                }
                // Uses the round-trip "o" format, which GetLastSyncTime reads back with
                // DateTime.TryParse.
                existing[lotteryCode] = syncTime.ToString("o");

                var sb = new StringBuilder();
                sb.Append("{\"version\":1");
                foreach (var kv in existing)
                {
                    sb.Append(",\"").Append(JsonHelper.Escape(kv.Key)).Append("\":\"")
                      .Append(JsonHelper.Escape(kv.Value)).Append("\"");
                }
                sb.Append("}");
                // A failed write is ignored and the call returns normally.
                try { AtomicFileIo.WriteAllTextAtomic(path, sb.ToString(), Encoding.UTF8); }
                catch { }
            }
        }

        private static void WriteRecords(string path, string lotteryCode, List<DrawRecord> records)
        {
            // The lottery code is passed as both the code and the name of a fresh profile for
            // serialization.
            var profile = new ProfileConfig { LotteryCode = lotteryCode, Name = lotteryCode };
            AtomicFileIo.WriteAllTextAtomic(path, RecordParser.BuildDbJson(profile, records, true), Encoding.UTF8);
        }

        private static long ToUnixMs(DateTime localTime)
        {
            var utc = localTime.ToUniversalTime();
            // Local input is converted to UTC first, and the result is truncated toward zero to
            // whole milliseconds.
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static DateTime FromUnixMs(long ms)
        {
            var utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            utc = utc.AddMilliseconds(ms);
            // Returns a local-kind time to match DrawTimeLocal and the local cutoffs.
            return utc.ToLocalTime();
        }
    }
}
