/*
 * Removes entries older than a retention window from a plain text log and from a JSON-lines log.
 * Each trimmer reads the whole file and keeps lines whose timestamp is at or after now minus the
 * window. It rewrites the file only when the kept count differs from the original. Any I/O or
 * parse exception is swallowed and the call returns normally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    /// <summary>
    /// 运行日志与分析日志：仅保留最近 retentionDays 天（默认 7 天）。
    /// </summary>
    internal static class DataLogRetention
    {
        public const int RetentionDays = 7;

        public static void TrimTextLogByAge(string path, int retentionDays = RetentionDays)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || retentionDays <= 0) return;
            try
            {
                var cutoff = DateTime.Now.AddDays(-retentionDays);
                var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
                var keep = new List<string>(lines.Length);
                foreach (var line in lines)
                {
                    DateTime ts;
                    // Lines without a leading [yyyy-MM-dd HH:mm:ss] stamp are always kept, even
                    // when the stamped line before them is removed.
                    if (!TryParseBracketTimestamp(line, out ts) || ts >= cutoff)
                        keep.Add(line);
                }
                if (keep.Count != lines.Length)
                    File.WriteAllLines(path, keep, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        public static void TrimJsonlByAge(string path, int retentionDays = RetentionDays)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || retentionDays <= 0) return;
            try
            {
                var cutoff = DateTime.Now.AddDays(-retentionDays);
                var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
                var keep = new List<string>(lines.Length);
                foreach (var line in lines)
                {
                    // Blank lines are dropped without being counted, so a file containing them is
                    // rewritten even when no entry has expired.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    DateTime ts;
                    if (!TryParseJsonTimestamp(line, out ts) || ts >= cutoff)
                        keep.Add(line);
                }
                if (keep.Count != lines.Length)
                    File.WriteAllLines(path, keep, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static bool TryParseBracketTimestamp(string line, out DateTime ts)
        {
            ts = DateTime.MinValue;
            if (string.IsNullOrEmpty(line)) return false;
            var m = Regex.Match(line, @"^\[(\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2})\]");
            if (!m.Success) return false;
            return DateTime.TryParseExact(
                m.Groups[1].Value,
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out ts);
        }

        private static bool TryParseJsonTimestamp(string line, out DateTime ts)
        {
            ts = DateTime.MinValue;
            // Takes the first "ts" string value in the line, with the key matched
            // case-insensitively. Lines without it are kept by the caller.
            var m = Regex.Match(line ?? "", @"""ts""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            // With AssumeLocal, a stamp without an offset is read as local time, so it compares
            // directly with the local cutoff.
            return DateTime.TryParse(
                m.Groups[1].Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out ts);
        }
    }
}
