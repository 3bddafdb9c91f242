using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    /// <summary>
    /// 开奖站点（profile.Domain，默认 91600.vip）：
    /// GET http://{域名}/v5/lottery/history?code={彩种}&amp;size={期数}
    /// → {"code":0,"lottery":"PK10JSC","list":[{"issue":"…","opentime":"yyyy-MM-dd HH:mm:ss","opencode":"3,10,1,…"}]}
    /// 返回 RecordParser 读取的缓存 JSON；无数据返回 null；HTTP 错误以带响应的 WebException 抛出（供退避判断状态码）。
    /// </summary>
    internal static class SiteLotteryFetcher
    {
        private const int FastCount = 50;

        public static string FetchCacheJson(ProfileConfig profile, bool fast)
        {
            string url = "http://" + (profile.Domain ?? "91600.vip") + "/v5/lottery/history?code="
                + Uri.EscapeDataString(profile.LotteryCode ?? "") + "&size=" + FetchCount(profile, fast);
            var records = new List<DrawRecord>();
            // The pattern matches only objects with no braces inside, so the outer wrapper is
            // skipped and each list item is read on its own. Items without an "issue" value are
            // dropped.
            foreach (Match m in Regex.Matches(Download(url, fast), "\\{[^{}]*\\}"))
            {
                string issue = JsonHelper.GetString(m.Value, "issue", "");
                if (issue.Length > 0)
                    records.Add(MakeRecord(issue, JsonHelper.GetString(m.Value, "opentime", ""), JsonHelper.GetString(m.Value, "opencode", "").Split(',')));
            }
            return ToCacheJson(profile, records);
        }

        /// <summary>快速模式只取最近一小段；完整模式按当前会话已过时长估算（时时彩 60 秒一期，多取相应比例）。</summary>
        internal static int FetchCount(ProfileConfig profile, bool fast)
        {
            if (fast) return FastCount;
            // Multiplies before dividing to keep integer precision. For SSCJSC, 480 becomes
            // 480*75/60 = 600; for other codes the count is unchanged.
            return DaySession.GetRequiredFetchCount() * 75 / (profile.LotteryCode == "SSCJSC" ? 60 : 75);
        }

        internal static string Download(string url, bool fast)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = fast ? 5000 : 15000;
            // Using the same limit for reads stops a stalled response body from outlasting the
            // request timeout.
            request.ReadWriteTimeout = request.Timeout;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        internal static DrawRecord MakeRecord(string drawNumber, string timeText, IEnumerable<string> numbers)
        {
            var r = new DrawRecord { DrawNumber = drawNumber.Trim() };
            DateTime t;
            // The text is read as local time and converted to Unix milliseconds. If parsing fails,
            // the time fields keep their defaults but the numbers are still added.
            if (DateTime.TryParseExact((timeText ?? "").Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out t))
            {
                r.DrawTimeLocal = t;
                r.DrawTimeMs = (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                r.TimeText = t.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // Each piece is trimmed, and blank pieces, such as those from a trailing comma, are
            // skipped.
            foreach (string n in numbers)
            {
                if (n.Trim().Length > 0) r.Numbers.Add(n.Trim());
            }
            return r;
        }

        internal static string ToCacheJson(ProfileConfig profile, List<DrawRecord> records)
        {
            // Returns null rather than an empty cache so the caller can tell that no data came
            // back.
            return records.Count > 0 ? RecordParser.BuildCacheJson(profile, records) : null;
        }
    }
}
