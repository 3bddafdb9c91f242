using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    /// <summary>
    /// 开奖缓存 JSON（data/&lt;彩种&gt;.db 与实时源返回的缓存）的读写：
    /// {"version":1,"profile":"…","lottery_code":"…","updated_at":"…","records":[{"draw_number":"…","time":"HH:mm:ss","draw_time_ms":…,"numbers":["…"]}]}
    /// 记录按文件顺序（新在前），期号必须全为数字，解析失败返回空列表、从不抛出。
    /// </summary>
    internal static class RecordParser
    {
        /// <summary>
        /// Duplicate issue numbers keep the first occurrence, which is the newest in newest-first
        /// order. An exception stops parsing and returns whatever was collected so far.
        /// </summary>
        public static List<DrawRecord> ParseRecords(string json)
        {
            var list = new List<DrawRecord>();
            try
            {
                var seen = new HashSet<string>();
                foreach (string obj in JsonHelper.GetObjectsInArray(json, "records"))
                {
                    DrawRecord r = ParseRecord(obj);
                    if (r != null && seen.Add(r.DrawNumber)) list.Add(r);
                }
            }
            catch
            {
            }
            return list;
        }

        private static DrawRecord ParseRecord(string obj)
        {
            string draw = JsonHelper.GetString(obj, "draw_number", "").Trim();
            // Issue numbers must be digits only; any other record is dropped.
            if (draw.Length == 0 || !Regex.IsMatch(draw, "^[0-9]+$")) return null;
            var r = new DrawRecord { DrawNumber = draw, TimeText = JsonHelper.GetString(obj, "time", "") };
            long ms;
            if (long.TryParse(JsonHelper.GetNumberString(obj, "draw_time_ms", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out ms) && ms > 0)
            {
                r.DrawTimeMs = ms;
                // draw_time_ms is Unix epoch milliseconds, converted to local time. Non-positive
                // or missing values leave DrawTimeMs and DrawTimeLocal unset.
                r.DrawTimeLocal = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
            }
            long saved;
            if (long.TryParse(JsonHelper.GetNumberString(obj, "saved_at_ms", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out saved) && saved > 0)
                r.SavedAtMs = saved;
            // DateTime.MinValue means no draw time, so the time text is derived only when it is
            // missing and a draw time exists.
            if (string.IsNullOrEmpty(r.TimeText) && r.DrawTimeLocal != DateTime.MinValue)
                r.TimeText = r.DrawTimeLocal.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            // Read by regex, so each run of digits inside the first bracketed list counts as one
            // number.
            Match nums = Regex.Match(obj, "\"numbers\"\\s*:\\s*\\[([^\\]]*)\\]");
            if (nums.Success)
            {
                foreach (Match n in Regex.Matches(nums.Groups[1].Value, "\\d+"))
                {
                    int value;
                    // NumberStyles.None drops leading zeros, so "03" becomes "3". Digits too large
                    // for int are kept as written.
                    r.Numbers.Add(int.TryParse(n.Value, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value.ToString(CultureInfo.InvariantCulture) : n.Value);
                }
            }
            return r;
        }

        public static string BuildCacheJson(ProfileConfig profile, List<DrawRecord> records)
        {
            return BuildDbJson(profile, records, false);
        }

        public static string BuildDbJson(ProfileConfig profile, List<DrawRecord> records, bool includeLocalMeta)
        {
            var sb = new StringBuilder();
            // updated_at is local time in round-trip "o" format.
            sb.Append("{\"version\":1,\"profile\":").Append(JsonHelper.Quote(profile != null ? profile.Name : ""))
              .Append(",\"lottery_code\":").Append(JsonHelper.Quote(profile != null ? profile.LotteryCode : ""))
              .Append(",\"updated_at\":").Append(JsonHelper.Quote(DateTime.Now.ToString("o", CultureInfo.InvariantCulture)))
              .Append(",\"records\":[");
            bool first = true;
            foreach (DrawRecord r in records ?? new List<DrawRecord>())
            {
                // Null records and records without an issue number are not written.
                if (r == null || string.IsNullOrEmpty(r.DrawNumber)) continue;
                sb.Append(first ? "\n" : ",\n");
                first = false;
                sb.Append("{\"draw_number\":").Append(JsonHelper.Quote(r.DrawNumber))
                  .Append(",\"time\":").Append(JsonHelper.Quote(r.TimeText ?? ""))
                  .Append(",\"draw_time_ms\":").Append(r.DrawTimeMs.ToString(CultureInfo.InvariantCulture));
                // saved_at_ms is written only for local db files. The cache JSON omits it, and
                // ParseRecords reads it when present.
                if (includeLocalMeta) sb.Append(",\"saved_at_ms\":").Append(r.SavedAtMs.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"numbers\":[");
                var numbers = r.Numbers ?? new List<string>();
                for (int i = 0; i < numbers.Count; i++)
                    sb.Append(i > 0 ? "," : "").Append(JsonHelper.Quote(numbers[i]));
                sb.Append("]}");
            }
            // An empty or null list still produces a valid document with an empty records array.
            sb.Append("\n]}");
            return sb.ToString();
        }
    }
}
