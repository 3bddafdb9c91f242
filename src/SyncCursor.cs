using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    /// <summary>云同步增量游标（data/cloud_sync_cursor.json）：设置快照与每个彩种已上传到的位置。</summary>
    internal sealed class SyncCursor
    {
        public string SettingsSyncedAt = "";
        public string LastSettingsHash = "";
        // 键为 "last_draw.<彩种>"、"bet_record_line.<彩种>"、"decision_line.<彩种>"、"runtime_hash.<彩种>"
        private readonly SortedDictionary<string, string> _values = new SortedDictionary<string, string>(StringComparer.Ordinal);

        private static string GetPath(string rootDir)
        {
            return Path.Combine(AppDataStore.GetDataDirectory(rootDir), "cloud_sync_cursor.json");
        }

        public static SyncCursor Load(string rootDir)
        {
            var cursor = new SyncCursor();
            try
            {
                var path = GetPath(rootDir);
                if (!File.Exists(path)) return cursor;
                var json = AtomicFileIo.ReadAllTextShared(path, Encoding.UTF8);
                cursor.SettingsSyncedAt = JsonHelper.GetString(json, "settings_synced_at", "");
                cursor.LastSettingsHash = JsonHelper.GetString(json, "last_settings_hash", "");
                foreach (Match m in Regex.Matches(json, "\"((?:last_draw|bet_record_line|decision_line|runtime_hash)\\.[^\"\\\\]+)\"\\s*:\\s*\"([^\"\\\\]*)\""))
                    cursor._values[m.Groups[1].Value] = m.Groups[2].Value;
            }
            catch { }
            return cursor;
        }

        public void Save(string rootDir)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            foreach (var kv in _values)
                sb.Append(JsonHelper.Quote(kv.Key)).Append(':').Append(JsonHelper.Quote(kv.Value)).Append(',');
            sb.Append("\"settings_synced_at\":").Append(JsonHelper.Quote(SettingsSyncedAt)).Append(',');
            sb.Append("\"last_settings_hash\":").Append(JsonHelper.Quote(LastSettingsHash));
            sb.Append('}');
            try { AtomicFileIo.WriteAllTextAtomic(GetPath(rootDir), sb.ToString(), null); } catch { }
        }

        private string Get(string kind, string lotteryCode)
        {
            string value;
            return _values.TryGetValue(kind + "." + (lotteryCode ?? ""), out value) ? value : "";
        }

        private void Set(string kind, string lotteryCode, string value)
        {
            _values[kind + "." + (lotteryCode ?? "")] = value ?? "";
        }

        private int GetLine(string kind, string lotteryCode)
        {
            int line;
            return int.TryParse(Get(kind, lotteryCode), NumberStyles.Integer, CultureInfo.InvariantCulture, out line) && line > 0 ? line : 0;
        }

        public string GetLastDraw(string lotteryCode) { return Get("last_draw", lotteryCode); }
        public void SetLastDraw(string lotteryCode, string drawNumber) { Set("last_draw", lotteryCode, drawNumber); }
        public int GetBetRecordLine(string lotteryCode) { return GetLine("bet_record_line", lotteryCode); }
        public void SetBetRecordLine(string lotteryCode, int line) { Set("bet_record_line", lotteryCode, line.ToString(CultureInfo.InvariantCulture)); }
        public int GetDecisionLine(string lotteryCode) { return GetLine("decision_line", lotteryCode); }
        public void SetDecisionLine(string lotteryCode, int line) { Set("decision_line", lotteryCode, line.ToString(CultureInfo.InvariantCulture)); }
        public string GetRuntimeHash(string lotteryCode) { return Get("runtime_hash", lotteryCode); }
        public void SetRuntimeHash(string lotteryCode, string hash) { Set("runtime_hash", lotteryCode, hash); }
    }
}
