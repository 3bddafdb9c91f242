/*
 * Selects which draw records count as "today" and tallies the numbers drawn in them.
 * GetTodayRecords prefers records inside the current 07:00 session from DaySession. Only when no
 * record carries any time at all does it fall back to the newest run of draw numbers whose
 * two-digit period keeps falling. GetStatsSourceRecords adds a last fallback to every record with
 * a numeric draw number, and GetListRecords chains the two. Every returned list is sorted by draw
 * number, highest first, and records whose draw number is not a decimal are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    internal static class DailyStats
    {
        /// <summary>
        /// 今日开奖期数（与当前会话列表一致）。
        /// </summary>
        public static int CountToday(List<DrawRecord> records)
        {
            return GetTodayRecords(records).Count;
        }

        /// <summary>
        /// 今日开奖列表。
        /// 优先返回当前 7am 会话内的记录；若会话过滤为空且所有记录都没有时间信息，则降级用最近一段
        /// 连续期号作为今日集合。
        /// </summary>
        public static List<DrawRecord> GetTodayRecords(List<DrawRecord> records)
        {
            if (records == null || records.Count == 0) return new List<DrawRecord>();
            // Only records with a decimal draw number survive the filter, so the Parse in the sort
            // key cannot throw.
            var filtered = records.Where(r => DaySession.IsInCurrentSession(r) && decimal.TryParse(r.DrawNumber, out _))
                .OrderByDescending(r => decimal.Parse(r.DrawNumber))
                .ToList();
            if (filtered.Count > 0) return filtered;
            // 兜底：DrawTimeLocal / TimeText 都拿不到时，仍然按「最近一段连续期号」算今日
            bool hasAnyTime = records.Any(r => r.DrawTimeLocal != DateTime.MinValue || !string.IsNullOrEmpty(r.TimeText));
            // Reached with an empty list: records had times but none fell in the session, so the
            // period fallback is skipped and nothing is returned.
            if (hasAnyTime) return filtered; // 有时间却被会话过滤掉了，本就不该算今日
            return GetTodayRecordsByPeriod(records);
        }

        public static List<DrawRecord> GetListRecords(List<DrawRecord> records)
        {
            var today = GetTodayRecords(records);
            if (today.Count > 0) return today;
            return GetStatsSourceRecords(records);
        }

        public static List<DrawRecord> GetStatsSourceRecords(List<DrawRecord> records)
        {
            if (records == null || records.Count == 0) return new List<DrawRecord>();

            var sessionRecords = records.Where(r => DaySession.IsInCurrentSession(r) && decimal.TryParse(r.DrawNumber, out _))
                .OrderByDescending(r => decimal.Parse(r.DrawNumber))
                .ToList();
            if (sessionRecords.Count > 0) return sessionRecords;

            // Unlike GetTodayRecords, no check for time data guards this step. Timed records
            // outside the session still reach the period grouping and then the all-records list.
            var todayRecords = GetTodayRecordsByPeriod(records);
            if (todayRecords.Count > 0) return todayRecords;

            return records.Where(r => decimal.TryParse(r.DrawNumber, out _))
                .OrderByDescending(r => decimal.Parse(r.DrawNumber))
                .ToList();
        }

        private static List<DrawRecord> GetTodayRecordsByPeriod(List<DrawRecord> records)
        {
            var ordered = records.Where(r => decimal.TryParse(r.DrawNumber, out _))
                .OrderByDescending(r => decimal.Parse(r.DrawNumber))
                .ToList();
            if (ordered.Count == 0) return ordered;

            var todayGroup = new List<DrawRecord>();
            foreach (var item in ordered)
            {
                if (todayGroup.Count == 0)
                {
                    todayGroup.Add(item);
                    continue;
                }

                int previousNumber = GetPeriodNumber(todayGroup[todayGroup.Count - 1].DrawNumber);
                int currentNumber = GetPeriodNumber(item.DrawNumber);
                // A rise in the two-digit period marks a wrap into the previous day, while equal
                // values stay in the group. E.g. 3102, 3101, 3100, 3099 give 02, 01, 00, 99, so
                // the walk stops before 3099.
                if (currentNumber > previousNumber) break;

                todayGroup.Add(item);
            }

            return todayGroup;
        }

        public static int GetLatestPeriodNumber(List<DrawRecord> records)
        {
            if (records == null || records.Count == 0) return 0;
            var latest = records.Where(r => decimal.TryParse(r.DrawNumber, out _))
                .OrderByDescending(r => decimal.Parse(r.DrawNumber)).FirstOrDefault();
            return latest == null ? 0 : GetPeriodNumber(latest.DrawNumber);
        }

        private static int GetPeriodNumber(string drawNumber)
        {
            // Keeps only the last two digits when there are at least two, so "3081" gives 81. A
            // single digit parses whole, and no digits give 0.
            string digits = Regex.Replace(drawNumber ?? "", @"[^\d]", "");
            int suffix;
            if (digits.Length >= 2 && int.TryParse(digits.Substring(digits.Length - 2), out suffix))
            {
                return suffix;
            }

            int number;
            return int.TryParse(digits, out number) ? number : 0;
        }

        public static Dictionary<string, int> CountNumbersToday(List<DrawRecord> records)
        {
            return CountNumbers(GetTodayRecords(records));
        }

        public static Dictionary<string, int> CountNumbers(List<DrawRecord> records)
        {
            var counts = new Dictionary<string, int>();
            if (records == null) return counts;
            foreach (var r in records)
            {
                // Each non-empty string is counted once per occurrence, so a number appearing
                // twice in one record adds 2.
                foreach (var n in r.Numbers)
                {
                    if (string.IsNullOrEmpty(n)) continue;
                    if (!counts.ContainsKey(n)) counts[n] = 0;
                    counts[n]++;
                }
            }
            return counts;
        }
    }
}
