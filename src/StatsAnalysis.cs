/*
 * Computes lottery draw statistics and the text shown in ten-cell grids: per-position frequency
 * and miss counts, follow and same-draw counts, streak tables, highlight cell sets, and centred
 * "dynamic" windows scored over recent draws. Most routines take a list of DrawRecord whose index
 * 0 is the latest draw and whose Numbers hold one ball string per position, plus a lottery code.
 * That code selects either balls 0–9 over 5 positions or balls 1–10 over 10 positions. Ball
 * strings go through ParseRecordBallNumber, and counts live in ten-slot arrays indexed through
 * FreqIndex, with BallNumberAtColumn mapping a slot back to its ball. Display builders turn those
 * arrays into sorted "ball, newline, count" strings padded with "--", while the scheme routines
 * combine window lookups, hit counting and a brute-force search over tier orders. The class keeps
 * no state of its own; default scheme windows and scheme categories come from AppSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LotteryMonitor
{
    /// <summary>
    /// Every member is static and takes the lottery code on each call, so switching lottery only
    /// needs a different code string; nothing is cached between calls.
    /// </summary>
    internal static class StatsAnalysis
    {
        // 自动切换（近阶段）综合评分：频次×0.6 + 遗漏×0.4
        public const double AutoSwitchHybridFreqWeight = 0.6;
        /// <summary>
        /// Used by CalcPositionHybridDisplay; the two weights sum to 1, so a score is a weighted
        /// mean, e.g. 3 hits with a miss of 5 give 3×0.6 + 5×0.4 = 3.8.
        /// </summary>
        public const double AutoSwitchHybridMissingWeight = 0.4;

        // 关联走势：跟号连期×0.65 + 遗漏×0.35
        public const double NumberFollowHybridFreqWeight = 0.65;
        /// <summary>
        /// Used by BuildNumberHybridDisplay for the follow and same-draw grids; frequency weighs
        /// slightly more here than in the positional hybrid above.
        /// </summary>
        public const double NumberFollowHybridMissingWeight = 0.35;

        /// <summary>
        /// Only the exact code SSCJSC counts as zero-based (balls 0–9, five positions); any other
        /// code, null included, takes the 1–10 ball, ten-position branch used throughout the class.
        /// </summary>
        public static bool IsZeroBasedLottery(string lotteryCode)
        {
            // 时时彩球号 0–9（SSCJSC）
            return lotteryCode == "SSCJSC";
        }

        /// <summary>
        /// These three ranges drive every validity check: ball values are accepted in [Min, Max]
        /// and positions in [1, MaxPosition], so the zero-based code gives 0–9 over 5 positions and
        /// any other code gives 1–10 over 10.
        /// </summary>
        public static int MinBallNumber(string lotteryCode) => IsZeroBasedLottery(lotteryCode) ? 0 : 1;
        public static int MaxBallNumber(string lotteryCode) => IsZeroBasedLottery(lotteryCode) ? 9 : 10;
        public static int MaxPosition(string lotteryCode) => IsZeroBasedLottery(lotteryCode) ? 5 : 10;

        /// <summary>第 columnIndex(0–9) 列对应的球号</summary>
        public static int BallNumberAtColumn(int columnIndex, string lotteryCode)
        {
            // Inverse of FreqIndex: column 3 is ball 3 for the zero-based code and ball 4
            // otherwise, which keeps ten-slot count arrays and grid columns aligned.
            return IsZeroBasedLottery(lotteryCode) ? columnIndex : columnIndex + 1;
        }

        /// <summary>球号 → 频次数组下标（0–9）</summary>
        private static int FreqIndex(int num, string lotteryCode)
        {
            // 1–10 彩：球号减 1；0–9 彩：球号即下标
            return IsZeroBasedLottery(lotteryCode) ? num : num - 1;
        }

        private static bool IsValidBall(int num, string lotteryCode)
        {
            // Both bounds are inclusive; under a 1–10 code a raw 0 fails here, which is why
            // ParseRecordBallNumber remaps 0 to 10 before calling this.
            return num >= MinBallNumber(lotteryCode) && num <= MaxBallNumber(lotteryCode);
        }

        /// <summary>
        /// Central parser for a stored ball string; it returns -1 for anything unusable, so callers
        /// only need a num &gt;= 0 test. Null becomes empty and spaces are trimmed, so " 07 " gives
        /// 7 and "abc" gives -1, while "0" gives 10 under a 1–10 code but 0 under the zero-based
        /// code.
        /// </summary>
        public static int ParseRecordBallNumber(string text, string lotteryCode)
        {
            if (!int.TryParse((text ?? "").Trim(), out int num)) return -1;
            if (!IsZeroBasedLottery(lotteryCode) && num == 0) num = 10; // PK10 显示「10」，0 仅为旧数据兼容
            return IsValidBall(num, lotteryCode) ? num : -1;
        }

        /// <summary>取最近 count 期（count&lt;=0 返回全部）</summary>
        public static List<DrawRecord> TakeIssues(List<DrawRecord> records, int count)
        {
            if (records == null || records.Count == 0) return new List<DrawRecord>();
            // Both remaining branches return a fresh list through ToList, so callers may change
            // the result without touching records; a count of 0, a negative count or one at least
            // the list length all mean every record.
            if (count <= 0 || count >= records.Count) return records.ToList();
            // Take keeps the head of the list, which holds the newest draws because index 0 is the
            // latest.
            return records.Take(count).ToList();
        }

        /// <summary>
        /// For each ball slot, returns the index of that ball's newest draw at this position, i.e.
        /// how many later draws passed without it; a ball never seen keeps records.Count. Example:
        /// ball 7 at records[3] and records[8] under a 1–10 code leaves slot 6 at 3.
        /// </summary>
        public static int[] CalcMissingAtPosition(List<DrawRecord> records, int position, string lotteryCode)
        {
            int[] missing = new int[10];
            // records.Count doubles as the "not seen yet" marker, so only the first hit found
            // while scanning from index 0 is stored and later, older hits are ignored.
            for (int i = 0; i < 10; i++)
                missing[i] = records.Count;

            int posIdx = position - 1; // 0-based
            // position is 1-based; zero or a negative value leaves every ball at records.Count.
            if (posIdx < 0) return missing;

            for (int ri = 0; ri < records.Count; ri++)
            {
                var nums = records[ri].Numbers;
                // Draws too short for the position and unparsable strings are skipped, so they
                // neither reset nor add to any miss value.
                if (posIdx >= nums.Count) continue;
                int num = ParseRecordBallNumber(nums[posIdx], lotteryCode);
                if (num < 0) continue;
                int freqIdx = FreqIndex(num, lotteryCode);
                if (freqIdx >= 0 && freqIdx < 10 && missing[freqIdx] == records.Count)
                    missing[freqIdx] = ri;
            }

            return missing;
        }

        /// <summary>
        /// For each position 1..10, shows the most frequent ball there with its count; positions
        /// beyond MaxPosition (6–10 for the zero-based code) read "--".
        /// </summary>
        public static string[] CalcCycleDisplay(List<DrawRecord> records, string lotteryCode)
        {
            var result = new string[10];
            for (int rank = 1; rank <= 10; rank++)
            {
                if (rank > MaxPosition(lotteryCode))
                {
                    result[rank - 1] = "--";
                    continue;
                }

                var freq = CalcPositionFrequency(records, rank, lotteryCode);
                // Zero counts are excluded from this ranking, so when no draw has a valid ball at
                // the position PickHotNumberByRank falls back to MinBallNumber and the cell shows
                // that ball with 0次.
                int num = PickHotNumberByRank(freq, lotteryCode, 0);
                int f = freq[FreqIndex(num, lotteryCode)];
                result[rank - 1] = $"{num}{Environment.NewLine}{f}次";
            }

            return result;
        }

        /// <summary>
        /// Returns the ball at the given place in frequency order (count descending, smaller ball
        /// first on ties); an out-of-range place, including any place in an empty ranking, yields
        /// the smallest ball.
        /// </summary>
        private static int PickHotNumberByRank(int[] freq, string lotteryCode, int rank)
        {
            var items = BuildSortedFreqItems(freq, lotteryCode);
            if (rank < 0 || rank >= items.Count) return MinBallNumber(lotteryCode);
            return items[rank].Key;
        }

        private static int PickHotNumber(int[] freq, string lotteryCode)
        {
            return PickHotNumberByRank(freq, lotteryCode, 0);
        }

        public static int[] CalcMissing(List<DrawRecord> records, string lotteryCode)
        {
            return CalcMissingAtPosition(records, 1, lotteryCode);
        }

        /// <summary>
        /// Counts every valid ball string of every draw regardless of position, so a ten-ball draw
        /// adds ten hits spread over the slots of the balls it contains.
        /// </summary>
        public static int[] CalcFrequency(List<DrawRecord> records, string lotteryCode)
        {
            int[] freq = new int[10];
            foreach (var r in records)
                foreach (string n in r.Numbers)
                {
                    int num = ParseRecordBallNumber(n, lotteryCode);
                    if (num >= 0) freq[FreqIndex(num, lotteryCode)]++;
                }
            return freq;
        }

        /// <summary>按名次统计各球号频次（名次 1 = 第 1 个号码）</summary>
        public static int[] CalcPositionFrequency(List<DrawRecord> records, int position, string lotteryCode)
        {
            int[] freq = new int[10];
            int posIdx = position - 1;
            // A position below 1 returns all zeros; draws shorter than the position are skipped,
            // so the counts can sum to less than records.Count.
            if (posIdx < 0) return freq;

            foreach (var r in records)
            {
                var nums = r.Numbers;
                if (posIdx >= nums.Count) continue;
                int num = ParseRecordBallNumber(nums[posIdx], lotteryCode);
                if (num >= 0)
                    freq[FreqIndex(num, lotteryCode)]++;
            }

            return freq;
        }

        /// <summary>第 position 球列，按次数降序（含 0 次）各球「N\n次」</summary>
        public static string[] CalcPositionHotDisplay(List<DrawRecord> records, int position, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            // Cells default to "--"; an empty list or a position outside 1..MaxPosition returns
            // them unchanged.
            if (records == null || records.Count == 0) return display;
            if (position < 1 || position > MaxPosition(lotteryCode)) return display;

            var freq = CalcPositionFrequency(records, position, lotteryCode);
            // Zero counts are kept, so all ten balls get a cell, sorted by count descending then
            // ball ascending.
            var items = BuildSortedFreqItems(freq, lotteryCode, true);

            for (int i = 0; i < 10 && i < items.Count; i++)
                display[i] = $"{items[i].Key}{Environment.NewLine}{items[i].Value}次";

            return display;
        }

        /// <summary>第 position 球列综合排序：频次×0.6 + 遗漏×0.4（格内显示「N\n次·M期」）</summary>
        public static string[] CalcPositionHybridDisplay(List<DrawRecord> records, int position, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            if (records == null || records.Count == 0) return display;
            if (position < 1 || position > MaxPosition(lotteryCode)) return display;

            var freq = CalcPositionFrequency(records, position, lotteryCode);
            // Both arrays use FreqIndex slots, so slot col names the same ball in freq and in
            // missing.
            var missing = CalcMissingAtPosition(records, position, lotteryCode);

            var ranked = new List<KeyValuePair<int, double>>();
            for (int col = 0; col < 10; col++)
            {
                int num = BallNumberAtColumn(col, lotteryCode);
                if (!IsValidBall(num, lotteryCode)) continue;
                // The score grows with both hits and time since last seen. Example: 3 hits with a
                // miss of 5 score 3.8, while 5 hits with a miss of 0 score 3.0, so the first ball
                // ranks higher.
                double score = freq[col] * AutoSwitchHybridFreqWeight +
                               missing[col] * AutoSwitchHybridMissingWeight;
                ranked.Add(new KeyValuePair<int, double>(num, score));
            }

            // Highest score first; equal scores fall back to the smaller ball, so tied balls
            // always come out in the same order.
            ranked.Sort((a, b) =>
            {
                int cmp = b.Value.CompareTo(a.Value);
                if (cmp != 0) return cmp;
                return a.Key.CompareTo(b.Key);
            });

            for (int i = 0; i < 10 && i < ranked.Count; i++)
            {
                int num = ranked[i].Key;
                // Recomputes the slot from the ball with the same mapping as FreqIndex, to read
                // the raw counts back for the cell text.
                int col = IsZeroBasedLottery(lotteryCode) ? num : num - 1;
                if (col < 0 || col >= 10) continue;
                display[i] = $"{num}{Environment.NewLine}{freq[col]}次·{missing[col]}期";
            }

            return display;
        }

        /// <summary>第 position 球列历史基线（累计全部历史期）：频次降序，同频按遗漏降序（格内显示「N\n次·M期」）</summary>
        public static string[] CalcBaselinePositionDisplay(List<DrawRecord> records, int position, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            if (records == null || records.Count == 0) return display;
            if (position < 1 || position > MaxPosition(lotteryCode)) return display;

            var freq = CalcPositionFrequency(records, position, lotteryCode);
            var missing = CalcMissingAtPosition(records, position, lotteryCode);

            // Each pair holds ball and slot, letting the comparer read freq and missing by slot
            // directly.
            var ranked = new List<KeyValuePair<int, int>>();
            for (int col = 0; col < 10; col++)
            {
                int num = BallNumberAtColumn(col, lotteryCode);
                if (!IsValidBall(num, lotteryCode)) continue;
                ranked.Add(new KeyValuePair<int, int>(num, col));
            }

            // Order is frequency descending, then miss descending, then ball ascending; e.g. of
            // two balls with 12 hits each, the one unseen for 4 draws ranks ahead of the one
            // unseen for 1.
            ranked.Sort((a, b) =>
            {
                int cmp = freq[b.Value].CompareTo(freq[a.Value]);
                if (cmp != 0) return cmp;
                int cmp2 = missing[b.Value].CompareTo(missing[a.Value]);
                if (cmp2 == 0) return a.Key.CompareTo(b.Key);
                return cmp2;
            });

            for (int i = 0; i < 10 && i < ranked.Count; i++)
            {
                int num = ranked[i].Key;
                int col = ranked[i].Value;
                display[i] = $"{num}{Environment.NewLine}{freq[col]}次·{missing[col]}期";
            }

            return display;
        }

        /// <summary>从历史基线格子文案中提取前 N 位球号（按格子顺序，非频次排序）</summary>
        public static List<int> ExtractBaselineTopBalls(string[] display, int topCount, string lotteryCode)
        {
            // Reads only the first line of each cell, so it works on any grid text shaped "ball,
            // newline, …"; the result follows cell order and does not recount anything.
            var list = new List<int>();
            if (display == null || topCount <= 0) return list;

            for (int i = 0; i < display.Length; i++)
            {
                if (list.Count >= topCount) break;
                string cell = display[i];
                // Placeholders and empty cells are skipped without using up a slot, so the result
                // can be shorter than topCount.
                if (string.IsNullOrEmpty(cell) || cell == "--") continue;
                string[] lines = cell.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0) continue;
                // No 0-to-10 remap happens here, so a cell starting with 0 only passes for the
                // zero-based code.
                if (int.TryParse(lines[0].Trim(), out int num) && IsValidBall(num, lotteryCode))
                    list.Add(num);
            }

            return list;
        }

        /// <summary>第 position 球列当前遗漏排序（格内显示「N\n期数」）</summary>
        public static string[] CalcMissingDisplay(List<DrawRecord> records, int position, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            if (records == null || records.Count == 0) return display;
            if (position < 1 || position > MaxPosition(lotteryCode)) return display;

            var missing = CalcMissingAtPosition(records, position, lotteryCode);
            // Sorted by miss descending then ball ascending, zeros included; when the latest draw
            // has a valid ball at this position, that ball has miss 0 and so lands in the last
            // cell.
            var items = BuildSortedMissingItems(missing, lotteryCode, true);

            for (int i = 0; i < 10 && i < items.Count; i++)
                display[i] = $"{items[i].Key}{Environment.NewLine}{items[i].Value}期";

            return display;
        }

        /// <summary>解析逐球分析网格行文案「N\n次」为各号次数</summary>
        public static int[] ParseGridRowBallCounts(string[] cellTexts, string lotteryCode)
        {
            // Reverses the "ball, newline, N次" cell format; cells naming the same ball are added
            // together, e.g. "3\n2次" and "3\n5次" give ball 3 a total of 7.
            int[] counts = new int[10];
            if (cellTexts == null) return counts;

            foreach (var raw in cellTexts)
            {
                if (string.IsNullOrEmpty(raw) || raw == "--") continue;
                string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // A cell without a second line carries no count and is skipped.
                if (lines.Length < 2) continue;
                if (!int.TryParse(lines[0].Trim(), out int ball)) continue;
                // Same 0-to-10 remap as ParseRecordBallNumber, so grid text and raw draw strings
                // parse alike.
                if (!IsZeroBasedLottery(lotteryCode) && ball == 0) ball = 10;
                if (!IsValidBall(ball, lotteryCode)) continue;
                // Only the 次 suffix is stripped; a cell such as "5次·3期" still holds extra text,
                // the parse fails and the cell is skipped.
                if (!int.TryParse(lines[1].Replace("次", "").Trim(), out int cnt)) continue;
                counts[FreqIndex(ball, lotteryCode)] += cnt;
            }

            return counts;
        }

        /// <summary>
        /// Formats an already summed ten-slot count array the same way as the per-position hot
        /// grid; a null array gives ten "--" cells.
        /// </summary>
        public static string[] BuildCountAggregateDisplay(int[] totalFreq, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";
            if (totalFreq == null) return display;

            var items = BuildSortedFreqItems(totalFreq, lotteryCode, true);
            for (int i = 0; i < 10 && i < items.Count; i++)
                display[i] = $"{items[i].Key}{Environment.NewLine}{items[i].Value}次";

            return display;
        }

        /// <summary>
        /// Same ordering rule as BuildSortedFreqItems but over miss values; with includeZeroCounts
        /// false a ball whose miss is 0 is dropped.
        /// </summary>
        private static List<KeyValuePair<int, int>> BuildSortedMissingItems(int[] missing, string lotteryCode, bool includeZeroCounts)
        {
            var items = new List<KeyValuePair<int, int>>();
            for (int col = 0; col < 10; col++)
            {
                int num = BallNumberAtColumn(col, lotteryCode);
                if (!IsValidBall(num, lotteryCode)) continue;
                if (!includeZeroCounts && missing[col] <= 0) continue;
                items.Add(new KeyValuePair<int, int>(num, missing[col]));
            }

            items.Sort((a, b) =>
            {
                int cmp = b.Value.CompareTo(a.Value);
                if (cmp == 0) return a.Key.CompareTo(b.Key);
                return cmp;
            });

            return items;
        }

        /// <summary>单期各号出现次数（格内「N\n次」降序，含 0 次）</summary>
        public static string[] CalcSingleDrawBallDisplay(DrawRecord record, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            if (record == null || record.Numbers == null || record.Numbers.Count == 0) return display;

            // Counts every position of the single draw, so a repeated ball string counts twice,
            // and balls absent from the draw still appear at the end with 0次.
            int[] freq = new int[10];
            foreach (var raw in record.Numbers)
            {
                int num = ParseRecordBallNumber(raw, lotteryCode);
                if (num < 0) continue;
                freq[FreqIndex(num, lotteryCode)]++;
            }

            var items = BuildSortedFreqItems(freq, lotteryCode, true);
            for (int i = 0; i < 10 && i < items.Count; i++)
                display[i] = $"{items[i].Key}{Environment.NewLine}{items[i].Value}次";

            return display;
        }

        /// <summary>最近 1 期条件频率统计（格内「N\n次」降序，含 0 次）</summary>
        public static string[] CalcRecentNumberQueryDisplay(DrawRecord record, int queryNum, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            // At least two balls are needed because the count looks at neighbouring positions.
            if (record == null || record.Numbers == null || record.Numbers.Count < 2) return display;

            int[] freq = new int[10];
            // The scan stops at MaxPosition, so strings beyond the lottery's positions are
            // ignored.
            int scanEnd = Math.Min(record.Numbers.Count, MaxPosition(lotteryCode));

            // Counts the ball at the next position each time queryNum appears; e.g. Numbers
            // "3","7","3","1" with queryNum 3 add one to ball 7 and one to ball 1. The last
            // position has no successor, hence scanEnd - 1.
            for (int pos = 0; pos < scanEnd - 1; pos++)
            {
                if (ParseRecordBallNumber(record.Numbers[pos], lotteryCode) != queryNum) continue;
                int nextNum = ParseRecordBallNumber(record.Numbers[pos + 1], lotteryCode);
                if (nextNum >= 0)
                    freq[FreqIndex(nextNum, lotteryCode)]++;
            }

            var items = BuildSortedFreqItems(freq, lotteryCode, true);
            for (int i = 0; i < 10 && i < items.Count; i++)
                display[i] = $"{items[i].Key}{Environment.NewLine}{items[i].Value}次";

            return display;
        }

        /// <summary>
        /// 最近 1 期名次查询（格内「N\n次」）：单期第 channel 名次的球号次数，降序，含 0 次
        /// </summary>
        public static string[] CalcRecentChannelDisplay(DrawRecord record, int channel, string lotteryCode)
        {
            // A one-record list reuses the per-position hot grid, so the drawn ball reads 1次 first
            // and the rest follow with 0次; a null record reaches the empty-list check and gives
            // ten "--" cells.
            if (record == null) return CalcPositionHotDisplay(new List<DrawRecord>(), channel, lotteryCode);
            return CalcPositionHotDisplay(new List<DrawRecord> { record }, channel, lotteryCode);
        }

        /// <summary>从最新一期起按名次 track 收集不重复球（最多 requiredCount 个球）</summary>
        public static List<int> CollectRecentTrackUniqueNumbers(List<DrawRecord> records, int track, int requiredCount, string lotteryCode)
        {
            var nums = new List<int>();
            if (records == null || records.Count == 0 || requiredCount <= 0) return nums;
            if (track < 1 || track > MaxPosition(lotteryCode)) return nums;

            // track is 1-based; col indexes Numbers.
            int col = track - 1;
            var seen = new HashSet<int>();
            foreach (var r in records)
            {
                if (r == null || r.Numbers == null || col >= r.Numbers.Count) continue;
                int num = ParseRecordBallNumber(r.Numbers[col], lotteryCode);
                if (num < 0) continue;
                // HashSet.Add returns false for a ball already taken, so only first appearances
                // are kept, newest first; e.g. track balls 4, 4, 9, 2 with requiredCount 3 give
                // [4, 9, 2].
                if (!seen.Add(num)) continue;
                nums.Add(num);
                if (nums.Count >= requiredCount) break;
            }

            return nums;
        }

        /// <summary>名次最近 N 段：从最新一期起累计本名次不重复球，满 N 个即停，返回覆盖的期段</summary>
        public static List<DrawRecord> GetRecordsSpanForRecentTrackUnique(List<DrawRecord> records, int track, int requiredCount, string lotteryCode)
        {
            var span = new List<DrawRecord>();
            if (records == null || records.Count == 0 || requiredCount <= 0) return span;
            if (track < 1 || track > MaxPosition(lotteryCode)) return span;

            int col = track - 1;
            var seen = new HashSet<int>();
            foreach (var r in records)
            {
                if (r == null || r.Numbers == null || col >= r.Numbers.Count) continue;
                // The record joins the span before its ball is parsed, so draws with an unparsable
                // ball here are still included; if fewer than requiredCount distinct balls ever
                // appear, every eligible record is returned.
                span.Add(r);
                int num = ParseRecordBallNumber(r.Numbers[col], lotteryCode);
                if (num >= 0) seen.Add(num);
                // Stops on the draw that brings in the last new ball, the same draw at which
                // CollectRecentTrackUniqueNumbers stops.
                if (seen.Count >= requiredCount) break;
            }
            return span;
        }

        public static string[] CalcRecentTrackQueryGridDisplay(List<DrawRecord> records, int track, int requiredCount, string lotteryCode)
        {
            // The counting window is the span found above, so it grows or shrinks with how quickly
            // the track repeats balls.
            var span = GetRecordsSpanForRecentTrackUnique(records, track, requiredCount, lotteryCode);
            return CalcPositionHotDisplay(span, track, lotteryCode);
        }

        /// <summary>
        /// 名次遗漏次数：第 position 列（1–10）首次出现 queryNum 的期数下标（期码降序，0=最新）；
        /// 从未出现为 records.Count。
        /// </summary>
        public static int CalcQueryNumMissingAtPosition(List<DrawRecord> records, int position, int queryNum, string lotteryCode)
        {
            // The two fallbacks differ: an empty list or invalid queryNum gives 0, while a
            // position below 1 gives records.Count, the same value as "never seen".
            if (records == null || records.Count == 0 || !IsValidBall(queryNum, lotteryCode))
                return 0;

            int col = position - 1;
            if (col < 0) return records.Count;

            for (int ri = 0; ri < records.Count; ri++)
            {
                var nums = records[ri].Numbers;
                if (col >= nums.Count) continue;
                if (ParseRecordBallNumber(nums[col], lotteryCode) == queryNum)
                    return ri;
            }

            return records.Count;
        }

        private static bool IsChasePairBall(int num, int numA, int numB)
        {
            return num == numA || num == numB;
        }

        /// <summary>
        /// 名次历史有序列（按期码降序）：该名次的有效球号及其期索引。
        /// </summary>
        private static void BuildTrackChronologyWithIndices(
            List<DrawRecord> records,
            int position,
            string lotteryCode,
            List<int> chrono,
            List<int> recordIndices)
        {
            chrono.Clear();
            recordIndices.Clear();
            // position is a 0-based column here, unlike the 1-based public methods; callers pass
            // 0..MaxPosition-1.
            if (records == null || records.Count == 0 || position < 0) return;

            for (int ri = 0; ri < records.Count; ri++)
            {
                var r = records[ri];
                if (r == null || r.Numbers == null || position >= r.Numbers.Count) continue;
                int num = ParseRecordBallNumber(r.Numbers[position], lotteryCode);
                if (num < 0) continue;
                // The two lists stay parallel: chrono[k] was read from records[recordIndices[k]],
                // so runs found in the compacted sequence can be mapped back to draw indices.
                chrono.Add(num);
                recordIndices.Add(ri);
            }
        }

        /// <summary>
        /// 在名次历史中扫描连续只出现 A 或 B 的段（按期码降序）：段长 ≥2 计入 counts，
        /// 并可记录各段覆盖的期索引区间。
        /// </summary>
        private static void ScanChasePairStreaksAtPosition(
            List<DrawRecord> records,
            int position,
            int numA,
            int numB,
            string lotteryCode,
            Dictionary<int, int> counts,
            List<KeyValuePair<int, int>> cellSpans)
        {
            if (records == null || records.Count < 2 || counts == null) return;
            if (position < 0) return;
            // Both balls must be valid and distinct; otherwise nothing is counted.
            if (!IsValidBall(numA, lotteryCode) || !IsValidBall(numB, lotteryCode) || numA == numB) return;

            var chrono = new List<int>();
            var recordIndices = new List<int>();
            BuildTrackChronologyWithIndices(records, position, lotteryCode, chrono, recordIndices);
            // A run is a maximal stretch of entries that are A or B in any mix. Example with A=3,
            // B=7: the sequence 3, 7, 3, 5, 7, 7 yields a run of 3 and a run of 2, adding {3:1,
            // 2:1} to counts.
            if (chrono.Count < 2) return;

            int i = 0;
            while (i < chrono.Count)
            {
                if (!IsChasePairBall(chrono[i], numA, numB))
                {
                    i++;
                    continue;
                }

                // j moves to the first entry outside the pair and i jumps there afterwards, so
                // runs never overlap and each entry is examined once.
                int j = i + 1;
                while (j < chrono.Count && IsChasePairBall(chrono[j], numA, numB))
                    j++;

                int streakLen = j - i;
                if (streakLen >= 2)
                {
                    if (!counts.ContainsKey(streakLen)) counts[streakLen] = 0;
                    counts[streakLen]++;
                    // The span end is exclusive and given in draw indices, so records dropped from
                    // the compacted sequence but lying inside a run are covered by the span too.
                    cellSpans?.Add(new KeyValuePair<int, int>(recordIndices[i], recordIndices[j - 1] + 1));
                }

                i = j;
            }
        }

        public static List<KeyValuePair<int, int>> BuildChasePairStreakCountItems(
            List<DrawRecord> records, int numA, int numB, string lotteryCode)
        {
            var counts = new Dictionary<int, int>();
            if (records == null || records.Count < 2) return new List<KeyValuePair<int, int>>();
            if (!IsValidBall(numA, lotteryCode) || !IsValidBall(numB, lotteryCode) || numA == numB)
                return new List<KeyValuePair<int, int>>();

            // Counts are pooled over positions 0..MaxPosition-1, so a run of 4 at one position and
            // another run of 4 at a different position give {4:2}.
            int maxPos = Math.Min(10, MaxPosition(lotteryCode));
            for (int pos = 0; pos < maxPos; pos++)
                ScanChasePairStreaksAtPosition(records, pos, numA, numB, lotteryCode, counts, null);

            var items = counts.Select(kv => new KeyValuePair<int, int>(kv.Key, kv.Value)).ToList();
            // Longest runs first; each length appears once because the keys come from a
            // dictionary.
            items.Sort((a, b) =>
            {
                int cmp = b.Key.CompareTo(a.Key);
                if (cmp == 0) return b.Value.CompareTo(a.Value);
                return cmp;
            });
            return items;
        }

        /// <summary>列出 A↔B 连续追号区间覆盖的（期索引,名次）格子，用于图鉴着色</summary>
        public static void CollectChasePatternCells(
            List<DrawRecord> records,
            int numA,
            int numB,
            string lotteryCode,
            HashSet<long> cells,
            int listIndexOffset)
        {
            if (records == null || records.Count < 2 || cells == null) return;
            if (!IsValidBall(numA, lotteryCode) || !IsValidBall(numB, lotteryCode) || numA == numB) return;

            var spans = new List<KeyValuePair<int, int>>();
            var counts = new Dictionary<int, int>();
            int maxPos = Math.Min(10, MaxPosition(lotteryCode));
            for (int pos = 0; pos < maxPos; pos++)
            {
                // spans is cleared for each position while counts keeps accumulating; only spans
                // feed the output.
                spans.Clear();
                ScanChasePairStreaksAtPosition(records, pos, numA, numB, lotteryCode, counts, spans);
                foreach (var span in spans)
                {
                    for (int idx = span.Key; idx < span.Value; idx++)
                        cells.Add(((long)(listIndexOffset + idx)) * 100L + pos);
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole length table on every call, so CalcChaseNumberDisplay rescans all
        /// positions once per column; lengths below 2 never occur in the table and return 0 early.
        /// </summary>
        public static int GetChasePairStreakCount(
            List<DrawRecord> records, int numA, int numB, int streakLen, string lotteryCode)
        {
            if (streakLen < 2) return 0;
            foreach (var item in BuildChasePairStreakCountItems(records, numA, numB, lotteryCode))
            {
                if (item.Key == streakLen) return item.Value;
            }
            return 0;
        }

        /// <summary>
        /// 查询追号按图：列 → 连长（第 0 列 10 连，逐列递减；不足 2 连返回 0）。
        /// </summary>
        public static int GetChaseQueryGridStreakLength(int col)
        {
            // Column 0 maps to 10 and column 8 to 2; column 9 would be 1 and so returns 0, as does
            // any column outside 0–9.
            if (col < 0 || col >= 10) return 0;
            int streakLen = 10 - col;
            return streakLen >= 2 ? streakLen : 0;
        }

        public static string[] CalcChaseNumberDisplay(
            List<DrawRecord> records, int numA, int numB, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";
            if (records == null || records.Count < 2) return display;
            if (!IsValidBall(numA, lotteryCode) || !IsValidBall(numB, lotteryCode) || numA == numB) return display;

            for (int col = 0; col < 10; col++)
            {
                int streakLen = GetChaseQueryGridStreakLength(col);
                if (streakLen <= 0) continue;

                int totalCount = GetChasePairStreakCount(records, numA, numB, streakLen, lotteryCode);
                if (totalCount <= 0) continue;

                // Odd lengths show numA and even lengths numB; e.g. column 8 (length 2) with 5
                // matching runs shows numB above "2连5次".
                int nextBall = (streakLen % 2 == 0) ? numB : numA;
                // A bare \n is used instead of Environment.NewLine; ExtractBaselineTopBalls and
                // ParseGridRowBallCounts split on both \n and \r, so either form parses.
                display[col] = $"{nextBall}\n{streakLen}连{totalCount}次";
            }

            return display;
        }

        /// <summary>任意名次出现指定球号时，同期各名次球号频次</summary>
        public static int[] CalcNumberSimultaneousFreq(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            int[] freq = new int[10];
            if (records == null || records.Count == 0 || !IsValidBall(queryNum, lotteryCode)) return freq;

            foreach (var r in records)
            {
                if (r == null || r.Numbers == null) continue;
                bool hasNum = false;
                // Only the lottery's positions are searched, so strings beyond MaxPosition neither
                // qualify a draw nor get counted.
                int scanEnd = Math.Min(r.Numbers.Count, MaxPosition(lotteryCode));
                for (int pos = 0; pos < scanEnd; pos++)
                {
                    if (ParseRecordBallNumber(r.Numbers[pos], lotteryCode) == queryNum)
                    {
                        hasNum = true;
                        break;
                    }
                }
                if (!hasNum) continue;

                // Each qualifying draw adds all its valid balls, queryNum included, so queryNum's
                // slot is at least the number of qualifying draws.
                for (int pos = 0; pos < scanEnd; pos++)
                {
                    int num = ParseRecordBallNumber(r.Numbers[pos], lotteryCode);
                    if (num >= 0) freq[FreqIndex(num, lotteryCode)]++;
                }
            }

            return freq;
        }

        public static string[] CalcNumberSimultaneousDisplay(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";
            var freq = CalcNumberSimultaneousFreq(records, queryNum, lotteryCode);
            // Zero counts are kept, so even an empty or null list fills every ball's cell with 0次
            // rather than "--".
            var items = BuildSortedFreqItems(freq, lotteryCode, true);
            for (int i = 0; i < 10 && i < items.Count; i++)
                display[i] = $"{items[i].Key}{Environment.NewLine}{items[i].Value}次";
            return display;
        }

        /// <summary>条件频率统计：格内「N\n次」降序；遍历相邻两期，上一期某名次出现 queryNum 时，统计下一期同名次球号</summary>
        public static string[] CalcNumberFollowDisplay(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            int[] stats = CalcNumberFollowFreq(records, queryNum, lotteryCode);
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            var items = BuildSortedFreqItems(stats, lotteryCode, true);
            for (int i = 0; i < 10 && i < items.Count; i++)
                display[i] = $"{items[i].Key}{Environment.NewLine}{items[i].Value}次";
            return display;
        }

        /// <summary>球号多列遗漏：任意名次首次出现的期索引 p 即遗漏（从未出现为 records.Count）</summary>
        public static int[] CalcBallMissingAnywhere(List<DrawRecord> records, string lotteryCode)
        {
            int[] missing = new int[10];
            // A null list and an empty list both give all zeros, since the starting value is the
            // record count.
            for (int i = 0; i < 10; i++) missing[i] = records?.Count ?? 0;
            if (records == null || records.Count == 0) return missing;

            int maxPos = Math.Min(10, MaxPosition(lotteryCode));
            for (int ri = 0; ri < records.Count; ri++)
            {
                var row = records[ri];
                if (row?.Numbers == null) continue;
                int scanEnd = Math.Min(row.Numbers.Count, maxPos);
                for (int pos = 0; pos < scanEnd; pos++)
                {
                    int num = ParseRecordBallNumber(row.Numbers[pos], lotteryCode);
                    if (num < 0) continue;
                    int idx = FreqIndex(num, lotteryCode);
                    if (idx < 0 || idx >= 10) continue;
                    // Scanning newest first means the first draw seen with the ball sets its miss;
                    // e.g. ball 4 at any position of records[2] but absent from records[0] and
                    // records[1] gives miss 2.
                    if (missing[idx] == records.Count)
                        missing[idx] = ri;
                }
            }

            return missing;
        }

        /// <summary>关联走势综合排序：跟号频次×0.65 + 遗漏×0.35（格内「N\n次·M期」；频次为 0 也显示）</summary>
        private static string[] BuildNumberHybridDisplay(int[] freq, int[] missing, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            var ranked = new List<KeyValuePair<int, double>>();
            for (int col = 0; col < 10; col++)
            {
                int num = BallNumberAtColumn(col, lotteryCode);
                if (!IsValidBall(num, lotteryCode)) continue;
                // Here missing is position-free (from CalcBallMissingAnywhere) and frequency
                // weighs more; e.g. 2 follows with a miss of 3 score 2×0.65 + 3×0.35 = 2.35.
                double score = freq[col] * NumberFollowHybridFreqWeight +
                               missing[col] * NumberFollowHybridMissingWeight;
                ranked.Add(new KeyValuePair<int, double>(num, score));
            }

            // Highest score first, smaller ball first on equal scores.
            ranked.Sort((a, b) =>
            {
                int cmp = b.Value.CompareTo(a.Value);
                if (cmp == 0) return a.Key.CompareTo(b.Key);
                return cmp;
            });

            for (int i = 0; i < 10 && i < ranked.Count; i++)
            {
                int num = ranked[i].Key;
                int col = IsZeroBasedLottery(lotteryCode) ? num : num - 1;
                if (col < 0 || col >= 10) continue;
                display[i] = $"{num}{Environment.NewLine}{freq[col]}次·{missing[col]}期";
            }

            return display;
        }

        /// <summary>关联走势综合排序：跟号频次×0.65 + 遗漏×0.35（格内「N\n次·M期」）</summary>
        public static string[] CalcNumberFollowHybridDisplay(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            // An empty or null list falls back to the plain follow grid, which then shows every
            // ball with 0次.
            if (records == null || records.Count == 0) return CalcNumberFollowDisplay(records, queryNum, lotteryCode);
            var freq = CalcNumberFollowFreq(records, queryNum, lotteryCode);
            var missing = CalcBallMissingAnywhere(records, lotteryCode);
            return BuildNumberHybridDisplay(freq, missing, lotteryCode);
        }

        /// <summary>同期号综合排序：同期频次×0.65 + 遗漏×0.35（格内「N\n次·M期」）</summary>
        public static string[] CalcNumberSimultaneousHybridDisplay(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            if (records == null || records.Count == 0) return CalcNumberSimultaneousDisplay(records, queryNum, lotteryCode);
            var freq = CalcNumberSimultaneousFreq(records, queryNum, lotteryCode);
            var missing = CalcBallMissingAnywhere(records, lotteryCode);
            return BuildNumberHybridDisplay(freq, missing, lotteryCode);
        }

        /// <summary>从最新一期起，查询号在指定名次上的同球连号最长段长</summary>
        private static int ScanMaxLinkedStreakAtPosition(
            List<DrawRecord> records,
            int position,
            int queryNum,
            string lotteryCode)
        {
            if (records == null || records.Count == 0 || queryNum < 0) return 0;
            if (position < 0) return 0;

            // Finds maximal runs of consecutive draws whose ball at this 0-based position equals
            // queryNum; a draw too short for the position ends a run. Runs of 1 are ignored, so
            // the result is 0 or at least 2; e.g. balls 6, 6, 6, 2, 6, 6 give runs of 3 and 2 and
            // return 3.
            int maxLen = 0;
            int i = 0;
            while (i < records.Count)
            {
                var r = records[i];
                if (position >= r.Numbers.Count) { i++; continue; }

                int num = ParseRecordBallNumber(r.Numbers[position], lotteryCode);
                if (num != queryNum) { i++; continue; }

                int start = i;
                int j = i + 1;
                while (j < records.Count)
                {
                    if (position >= records[j].Numbers.Count) break;
                    int nextNum = ParseRecordBallNumber(records[j].Numbers[position], lotteryCode);
                    if (nextNum != queryNum) break;
                    j++;
                }

                int streakLen = j - start;
                if (streakLen >= 2 && streakLen > maxLen)
                    maxLen = streakLen;

                i = j;
            }

            return maxLen;
        }

        /// <summary>查询号在各名次上同球连号最长段长的最大值</summary>
        public static int GetMaxLinkedStreak(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            // Fewer than two draws cannot hold a run of 2, so the result is 0 without scanning.
            if (records == null || records.Count < 2) return 0;
            if (!IsValidBall(queryNum, lotteryCode)) return 0;

            int maxPos = Math.Min(10, MaxPosition(lotteryCode));
            int best = 0;
            for (int pos = 0; pos < maxPos; pos++)
            {
                int len = ScanMaxLinkedStreakAtPosition(records, pos, queryNum, lotteryCode);
                if (len > best) best = len;
            }

            return best;
        }

        /// <summary>全部跟号连段：各连长出现次数，按连长降序</summary>
        public static List<KeyValuePair<int, int>> BuildLinkedStreakCountItems(
            List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            if (records == null || records.Count < 2) return new List<KeyValuePair<int, int>>();
            if (!IsValidBall(queryNum, lotteryCode)) return new List<KeyValuePair<int, int>>();

            var counts = new Dictionary<int, int>();
            int maxPos = Math.Min(10, MaxPosition(lotteryCode));
            for (int pos = 0; pos < maxPos; pos++)
            {
                // Same run scan as ScanMaxLinkedStreakAtPosition, but every run of 2 or more is
                // tallied by its length instead of keeping only the longest.
                int i = 0;
                while (i < records.Count)
                {
                    var r = records[i];
                    if (pos >= r.Numbers.Count) { i++; continue; }
                    if (ParseRecordBallNumber(r.Numbers[pos], lotteryCode) != queryNum) { i++; continue; }

                    int j = i + 1;
                    while (j < records.Count)
                    {
                        if (pos >= records[j].Numbers.Count) break;
                        if (ParseRecordBallNumber(records[j].Numbers[pos], lotteryCode) != queryNum) break;
                        j++;
                    }

                    int streakLen = j - i;
                    if (streakLen >= 2)
                    {
                        if (!counts.ContainsKey(streakLen)) counts[streakLen] = 0;
                        counts[streakLen]++;
                    }

                    i = j;
                }
            }

            var items = counts.Select(kv => new KeyValuePair<int, int>(kv.Key, kv.Value)).ToList();
            // Longest runs first; each length is a single entry, so the count tiebreak never
            // decides the order.
            items.Sort((a, b) =>
            {
                int cmp = b.Key.CompareTo(a.Key);
                if (cmp == 0) return a.Value.CompareTo(b.Value);
                return cmp;
            });
            return items;
        }

        /// <summary>底部「num 次连」单行文案：按连长降序，如 4连1次 2连8次；无可统计段时返回空字符串</summary>
        public static string FormatLinkedStreakCountDisplay(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            var items = BuildLinkedStreakCountItems(records, queryNum, lotteryCode);
            if (items.Count == 0) return "";
            return string.Join(" ", items.Select(item => $"{item.Key}连{item.Value}次"));
        }

        /// <summary>关联走势「N连」榜单：最大连长 ≥2 的球号，按最大连长降序，连长相同按号码升序</summary>
        public static List<KeyValuePair<int, int>> BuildLinkedStreakItems(List<DrawRecord> records, string lotteryCode)
        {
            // GetMaxLinkedStreak runs once per ball, so the list costs ten full scans of every
            // position.
            var items = new List<KeyValuePair<int, int>>();
            if (records == null || records.Count < 2) return items;

            for (int col = 0; col < 10; col++)
            {
                int num = BallNumberAtColumn(col, lotteryCode);
                if (!IsValidBall(num, lotteryCode)) continue;
                int streak = GetMaxLinkedStreak(records, num, lotteryCode);
                if (streak >= 2)
                    items.Add(new KeyValuePair<int, int>(num, streak));
            }

            items.Sort((a, b) =>
            {
                int cmp = b.Value.CompareTo(a.Value);
                if (cmp == 0) return a.Key.CompareTo(b.Key);
                return cmp;
            });

            return items;
        }

        /// <summary>底部「N连」画笔着色：全部跟号连段（与 GetMaxLinkedStreak 一致，不按列固定连数）</summary>
        public static void CollectLinkedStreakCells(
            List<DrawRecord> records,
            int queryNum,
            string lotteryCode,
            HashSet<long> cells,
            int listIndexOffset)
        {
            if (records == null || records.Count < 2 || cells == null) return;
            if (!IsValidBall(queryNum, lotteryCode)) return;

            int maxPos = Math.Min(10, MaxPosition(lotteryCode));
            for (int pos = 0; pos < maxPos; pos++)
            {
                int i = 0;
                while (i < records.Count)
                {
                    var r = records[i];
                    if (pos >= r.Numbers.Count) { i++; continue; }
                    if (ParseRecordBallNumber(r.Numbers[pos], lotteryCode) != queryNum) { i++; continue; }

                    int j = i + 1;
                    while (j < records.Count)
                    {
                        if (pos >= records[j].Numbers.Count) break;
                        if (ParseRecordBallNumber(records[j].Numbers[pos], lotteryCode) != queryNum) break;
                        j++;
                    }

                    int streakLen = j - i;
                    if (streakLen >= 2)
                    {
                        // Marks every draw of each run of 2 or more at its position, with the same
                        // key encoding as CollectChasePatternCells.
                        for (int idx = i; idx < j; idx++)
                            cells.Add(((long)(listIndexOffset + idx)) * 100L + pos);
                    }

                    i = j;
                }
            }
        }

        /// <summary>标出所有含指定球号的格子（期索引,名次）</summary>
        public static void CollectQueryNumberCells(
            List<DrawRecord> records,
            int queryNum,
            string lotteryCode,
            HashSet<long> cells,
            int listIndexOffset)
        {
            if (records == null || records.Count == 0 || cells == null) return;
            if (!IsValidBall(queryNum, lotteryCode)) return;

            int posCount = Math.Min(10, MaxPosition(lotteryCode));
            for (int ri = 0; ri < records.Count; ri++)
            {
                var r = records[ri];
                if (r == null || r.Numbers == null) continue;
                // Every occurrence is marked whether or not it is part of a run; the loop stops at
                // the smaller of the lottery's position count and the draw's length.
                for (int pos = 0; pos < posCount && pos < r.Numbers.Count; pos++)
                {
                    if (ParseRecordBallNumber(r.Numbers[pos], lotteryCode) == queryNum)
                        cells.Add(((long)(listIndexOffset + ri)) * 100L + pos);
                }
            }
        }

        /// <summary>关联走势「按频次」：某名次连续 3 期中恰好 2 期出现查询号时，标出这 3 期的格子</summary>
        public static void CollectNumberFollowCells(
            List<DrawRecord> records,
            int queryNum,
            string lotteryCode,
            HashSet<long> cells,
            int listIndexOffset)
        {
            if (records == null || records.Count < 3 || cells == null) return;
            if (!IsValidBall(queryNum, lotteryCode)) return;

            int posCount = Math.Min(10, MaxPosition(lotteryCode));
            for (int pos = 0; pos < posCount; pos++)
            {
                var chrono = new List<int>();
                var recordIndices = new List<int>();
                // Walks from the oldest draw (highest index) to the newest, leaving out draws
                // without a valid ball here while recordIndices keeps their real indices.
                for (int ch = records.Count - 1; ch >= 0; ch--)
                {
                    var r = records[ch];
                    if (r == null || r.Numbers == null || pos >= r.Numbers.Count) continue;
                    int num = ParseRecordBallNumber(r.Numbers[pos], lotteryCode);
                    if (num < 0) continue;
                    chrono.Add(num);
                    recordIndices.Add(ch);
                }

                int n = chrono.Count;
                // Slides a three-entry window one step at a time; exactly two matches mark all
                // three draws, so A,A,x, A,x,A and x,A,A qualify while A,A,A does not. Overlapping
                // windows can add the same cell twice, which the HashSet absorbs.
                for (int i = 0; i + 2 < n; i++)
                {
                    int match = (chrono[i] == queryNum ? 1 : 0) +
                                (chrono[i + 1] == queryNum ? 1 : 0) +
                                (chrono[i + 2] == queryNum ? 1 : 0);
                    if (match != 2) continue;
                    for (int k = 0; k < 3; k++)
                        cells.Add(((long)(listIndexOffset + recordIndices[i + k])) * 100L + pos);
                }
            }
        }

        /// <summary>底部「按连号」格：当前最大连长对应球号 + 连长 + 该连数累计次数</summary>
        public static string[] CalcLinkedNumberDisplay(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            // First pass: the longest run for each ball, plus the overall maximum across balls.
            int[] streaks = new int[10];
            int globalMax = 0;
            for (int col = 0; col < 10; col++)
            {
                int num = BallNumberAtColumn(col, lotteryCode);
                if (!IsValidBall(num, lotteryCode) || records == null || records.Count < 2)
                {
                    streaks[col] = 0;
                    continue;
                }
                streaks[col] = GetMaxLinkedStreak(records, num, lotteryCode);
                if (streaks[col] > globalMax) globalMax = streaks[col];
            }

            for (int col = 0; col < 10; col++)
            {
                int num = BallNumberAtColumn(col, lotteryCode);
                if (!IsValidBall(num, lotteryCode) || records == null || records.Count < 2 || globalMax < 2)
                {
                    display[col] = "--";
                    continue;
                }
                // Only balls whose own longest run equals the overall maximum get a cell; e.g. if
                // balls 3 and 8 both reach 4 and nothing reaches more, only their columns are
                // filled.
                if (streaks[col] < globalMax)
                {
                    display[col] = "--";
                    continue;
                }

                // Looks up how many runs of exactly that length the ball has over all positions;
                // the cell shows the ball, the length with 连 and that count with 次 on three lines.
                int totalAtGlobalStreak = 0;
                foreach (var item in BuildLinkedStreakCountItems(records, num, lotteryCode))
                {
                    if (item.Key == globalMax)
                    {
                        totalAtGlobalStreak = item.Value;
                        break;
                    }
                }

                display[col] = totalAtGlobalStreak > 0
                    ? $"{num}\n{globalMax}连\n{totalAtGlobalStreak}次"
                    : "--";
            }

            return display;
        }

        /// <summary>关联走势「N连」分层 grid：固定连数 N 的各球累计（格内「球号\nN连\nM次」）</summary>
        public static string[] CalcLinkedStreakTierDisplay(List<DrawRecord> records, int streakLen, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            for (int col = 0; col < 10; col++)
            {
                int num = BallNumberAtColumn(col, lotteryCode);
                if (streakLen < 2 || !IsValidBall(num, lotteryCode) || records == null || records.Count < 2)
                {
                    display[col] = "--";
                    continue;
                }

                // Each column counts runs of exactly streakLen for its own ball and shows "--"
                // when there are none; e.g. streakLen 3 with ball 5 having two such runs gives
                // "5\n3连\n2次".
                int total = 0;
                foreach (var item in BuildLinkedStreakCountItems(records, num, lotteryCode))
                {
                    if (item.Key == streakLen)
                    {
                        total = item.Value;
                        break;
                    }
                }

                display[col] = total > 0
                    ? $"{num}\n{streakLen}连\n{total}次"
                    : "--";
            }

            return display;
        }

        public static int[] CalcNumberFollowFreq(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            int[] freq = new int[10];
            // A follow needs a pair of draws, so fewer than two records give zeros.
            if (records == null || records.Count < 2) return freq;
            if (!IsValidBall(queryNum, lotteryCode)) return freq;

            int maxSpan = Math.Min(10, MaxPosition(lotteryCode));
            // 相邻两期逐期比较：较早一期某名次为查询号时，统计较新一期同名次球号
            for (int i = records.Count - 1; i > 0; i--)
            {
                // curr is the older draw of the pair and prev the newer one, since index 0 is the
                // latest; e.g. if records[3] has 5 at the second position and records[2] has 8
                // there, queryNum 5 gives ball 8 one count.
                var curr = records[i];
                var prev = records[i - 1];
                if (curr == null || curr.Numbers == null || prev == null || prev.Numbers == null) continue;

                for (int pos = 0; pos < maxSpan; pos++)
                {
                    if (pos >= curr.Numbers.Count || pos >= prev.Numbers.Count) continue;
                    if (ParseRecordBallNumber(curr.Numbers[pos], lotteryCode) != queryNum) continue;
                    int nextNum = ParseRecordBallNumber(prev.Numbers[pos], lotteryCode);
                    if (nextNum >= 0)
                        freq[FreqIndex(nextNum, lotteryCode)]++;
                }
            }

            return freq;
        }

        public static int[] CalcNumberCountAggregateFreq(List<DrawRecord> records, int[] issueCounts, int queryNum, string lotteryCode)
        {
            int[] total = new int[10];
            if (records == null || issueCounts == null || issueCounts.Length == 0) return total;

            // Each count picks a newest-first window and the windows overlap, so recent draws are
            // counted once per window covering them: counts {10, 20} count the follows among the
            // newest 10 draws twice. A count of 0 or less means the whole list.
            foreach (int count in issueCounts)
            {
                var span = TakeIssues(records, count);
                // A window of one draw has no pairs, so it is skipped.
                if (span.Count < 2) continue;
                var freq = CalcNumberFollowFreq(span, queryNum, lotteryCode);
                for (int i = 0; i < 10; i++)
                    total[i] += freq[i];
            }

            return total;
        }

        public static string[] CalcNumberCountAggregateDisplay(List<DrawRecord> records, int[] issueCounts, int queryNum, string lotteryCode)
        {
            return BuildCountAggregateDisplay(CalcNumberCountAggregateFreq(records, issueCounts, queryNum, lotteryCode), lotteryCode);
        }

        public static int[] CalcPositionCountAggregateFreq(List<DrawRecord> records, int[] issueCounts, int position, string lotteryCode)
        {
            int[] total = new int[10];
            if (records == null || issueCounts == null || issueCounts.Length == 0) return total;
            if (position < 1 || position > MaxPosition(lotteryCode)) return total;

            foreach (int count in issueCounts)
            {
                var span = TakeIssues(records, count);
                // Only empty windows are skipped here, since a single draw still has a ball at the
                // position.
                if (span.Count == 0) continue;
                var freq = CalcPositionFrequency(span, position, lotteryCode);
                for (int i = 0; i < 10; i++)
                    total[i] += freq[i];
            }

            return total;
        }

        public static string[] CalcPositionCountAggregateDisplay(List<DrawRecord> records, int[] issueCounts, int position, string lotteryCode)
        {
            return BuildCountAggregateDisplay(CalcPositionCountAggregateFreq(records, issueCounts, position, lotteryCode), lotteryCode);
        }

        /// <summary>本列有效球按频次降序排序</summary>
        private static List<KeyValuePair<int, int>> BuildSortedFreqItems(int[] freq, string lotteryCode)
        {
            return BuildSortedFreqItems(freq, lotteryCode, false);
        }

        private static List<KeyValuePair<int, int>> BuildSortedFreqItems(int[] freq, string lotteryCode, bool includeZeroCounts)
        {
            var items = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < 10; i++)
            {
                int num = BallNumberAtColumn(i, lotteryCode);
                if (!IsValidBall(num, lotteryCode)) continue;
                // Slots are read through BallNumberAtColumn, so Key is the ball value (1–10 or
                // 0–9) and Value its count; the order is count descending, then ball ascending.
                if (!includeZeroCounts && freq[i] <= 0) continue;
                items.Add(new KeyValuePair<int, int>(num, freq[i]));
            }

            items.Sort((a, b) =>
            {
                int cmp = b.Value.CompareTo(a.Value);
                if (cmp == 0) return a.Key.CompareTo(b.Key);
                return cmp;
            });

            return items;
        }

        /// <summary>计算每名次上指定号码出现的次数（含同期重复名次）</summary>
        public static int[] CalcNumberAtPositions(List<DrawRecord> records, int queryNumber, string lotteryCode = null)
        {
            // The result is indexed by position, not by ball. Without a lottery code the first ten
            // positions are checked and any parsed value equal to queryNumber counts; with one,
            // positions stop at MaxPosition and queryNumber must be a valid ball. Strings are
            // parsed without the 0-to-10 remap of ParseRecordBallNumber.
            int posCount = string.IsNullOrEmpty(lotteryCode) ? 10 : Math.Min(10, MaxPosition(lotteryCode));
            int[] counts = new int[10];
            foreach (var r in records)
            {
                for (int i = 0; i < r.Numbers.Count && i < posCount; i++)
                {
                    if (int.TryParse(r.Numbers[i], out int n) && n == queryNumber)
                    {
                        if (string.IsNullOrEmpty(lotteryCode) || IsValidBall(n, lotteryCode))
                            counts[i]++;
                    }
                }
            }
            return counts;
        }

        /// <summary>
        /// Takes a ball value, not a slot index; 0–9 each have their own colour and any other
        /// value, 10 included, gets the default colour.
        /// </summary>
        public static Color BallColor(int number)
        {
            switch (number)
            {
                case 0: return Color.FromArgb(150, 0, 255);
                case 1: return Color.FromArgb(255, 255, 0);
                case 2: return Color.FromArgb(0, 146, 255);
                case 3: return Color.FromArgb(77, 77, 77);
                case 4: return Color.FromArgb(255, 115, 0);
                case 5: return Color.FromArgb(0, 231, 231);
                case 6: return Color.FromArgb(82, 52, 255);
                case 7: return Color.FromArgb(191, 191, 191);
                case 8: return Color.FromArgb(255, 0, 0);
                case 9: return Color.FromArgb(118, 0, 0);
                default: return Color.FromArgb(40, 159, 40); // 10 绿
            }
        }

        public static Color BallForeColor(int number)
        {
            // 亮色背景用黑字，深色背景用白字
            switch (number)
            {
                // Values listed here get white text and all others, including values outside 0–10,
                // get black; the list pairs with the backgrounds in BallColor.
                case 0:
                case 2:
                case 3:
                case 6:
                case 8:
                case 9:
                case 10:
                    return Color.White;
                default:
                    return Color.Black;
            }
        }

        /// <summary>
        /// 某彩种某一名次上的动态数字：格内显示「球号\n遗漏期数」，按遗漏降序排序（含 0 期，最大遗漏靠前）
        /// </summary>
        public static string[] CalcPositionDynamicDisplay(List<DrawRecord> records, int position, string lotteryCode)
        {
            // 与遗漏排序完全一致
            return CalcMissingDisplay(records, position, lotteryCode);
        }

        // ==================== 单球动态序列与窗口 ====================

        /// <summary>根据遗漏期数分层取动态前/后窗口（遗漏 0/1/2）</summary>
        public static void GetDynamicNumberWindow(int missStreak, int[] beforeArr, int[] afterArr,
            out int before, out int after)
        {
            // missStreak is clamped to tiers 0, 1 and 2, so any streak of 2 or more uses the last
            // tier.
            int m = missStreak;
            if (m < 0) m = 0;
            if (m > 2) m = 2;
            // 默认窗口：遗漏 0 前4后3；遗漏 1 前3后4；遗漏 ≥2 前2后5
            int[] defBefore = { 4, 3, 2 };
            int[] defAfter = { 3, 4, 5 };
            // A caller array replaces the default only for tiers it covers; e.g. beforeArr {6}
            // with missStreak 1 falls back to the default 3. Both results are then clamped to
            // 0..9.
            before = beforeArr != null && m < beforeArr.Length ? beforeArr[m] : defBefore[m];
            after = afterArr != null && m < afterArr.Length ? afterArr[m] : defAfter[m];
            if (before < 0) before = 0;
            if (before > 9) before = 9;
            if (after < 0) after = 0;
            if (after > 9) after = 9;
        }

        public static void GetDynamicNumberWindow(int missStreak, out int before, out int after)
        {
            GetDynamicNumberWindow(missStreak, null, null, out before, out after);
        }

        /// <summary>以查询号为中心，在有序球集里取「前 before 个 + 自身 + 后 after 个」；返回长度固定 10，不足补 0</summary>
        public static int[] CalcNumberDynamicSequence(int drawNum, int before, int after, bool loop, string lotteryCode)
        {
            int minBall = MinBallNumber(lotteryCode);
            int maxBall = MaxBallNumber(lotteryCode);
            int ballCount = maxBall - minBall + 1;
            int[] result = new int[10];
            for (int i = 0; i < 10; i++) result[i] = 0;

            // An invalid centre returns the plain ball list in ascending order, 1..10 or 0..9,
            // instead of a window.
            if (!IsValidBall(drawNum, lotteryCode) || ballCount <= 0)
            {
                for (int i = 0; i < ballCount && i < 10; i++) result[i] = minBall + i;
                return result;
            }

            if (before < 0) before = 0;
            if (after < 0) after = 0;

            var show = new List<int>();
            // With loop on, offsets wrap round the ball range, and the double modulo turns C#'s
            // negative remainder positive; e.g. for 1–10, centre 2 with before 4 turns offsets
            // -4..-1 into balls 8, 9, 10, 1. With loop off, out-of-range offsets are dropped.
            for (int offset = -before; offset <= after; offset++)
            {
                int num = drawNum + offset;
                if (loop)
                {
                    num = ((num - minBall) % ballCount + ballCount) % ballCount + minBall;
                    show.Add(num);
                }
                else
                {
                    if (num >= minBall && num <= maxBall) show.Add(num);
                }
            }

            var showSet = new HashSet<int>(show);
            var fillers = new List<int>();

            // Fillers pad the row so the window sits at the right-hand end: with loop on they are
            // the balls just before the window's first ball, walking backwards until a window ball
            // is reached; with loop off they are all other balls in ascending order.
            if (loop)
            {
                int baseBall = show.Count > 0 ? show[0] : drawNum;
                for (int step = 1; step <= ballCount; step++)
                {
                    int pre = (((baseBall - minBall - step) % ballCount + ballCount) % ballCount) + minBall;
                    if (showSet.Contains(pre)) break;
                    fillers.Insert(0, pre);
                }
            }
            else
            {
                for (int ball = minBall; ball <= maxBall; ball++)
                {
                    if (!showSet.Contains(ball)) fillers.Add(ball);
                }
            }

            // Fillers come first, then the window, cut at ten cells. Example for 1–10, centre 5,
            // before 4, after 3, loop on: window 1..8, fillers 9, 10, result 9, 10, 1, 2, 3, 4, 5,
            // 6, 7, 8.
            int idx = 0;
            foreach (int num in fillers)
            {
                if (idx >= 10) break;
                result[idx++] = num;
            }

            foreach (int num in show)
            {
                if (idx >= 10) break;
                result[idx++] = num;
            }

            // Any remaining cells are padded with 0, which CalcNumberDynamicDisplay shows as "--"
            // under a 1–10 code because 0 is not a ball there.
            while (idx < 10)
                result[idx++] = 0;

            return result;
        }

        public static int[] CalcNumberDynamicSequence(int drawNum, int before, int after, string lotteryCode)
        {
            return CalcNumberDynamicSequence(drawNum, before, after, true, lotteryCode);
        }

        public static int[] CalcNumberDynamicSequence(int drawNum, string lotteryCode)
        {
            // Defaults to 4 before and 3 after with wrap-around, the same as tier 0 of
            // GetDynamicNumberWindow.
            return CalcNumberDynamicSequence(drawNum, 4, 3, true, lotteryCode);
        }

        public static int[] CalcNumberDynamicSequenceByMiss(int drawNum, int missStreak,
            int[] beforeArr, int[] afterArr, bool loop, string lotteryCode)
        {
            // The window size comes from the miss tier, then the sequence is built around drawNum.
            GetDynamicNumberWindow(missStreak, beforeArr, afterArr, out int before, out int after);
            return CalcNumberDynamicSequence(drawNum, before, after, loop, lotteryCode);
        }

        public static int[] CalcNumberDynamicSequenceByMiss(int drawNum, int missStreak, string lotteryCode)
        {
            return CalcNumberDynamicSequenceByMiss(drawNum, missStreak, null, null, true, lotteryCode);
        }

        /// <summary>最新一期开奖记录中，指定名次（1-based）上的球号；无效返回 -1</summary>
        public static int GetLatestBallAtPosition(List<DrawRecord> records, int position, string lotteryCode)
        {
            // records[0] is taken as the latest draw; a missing record, a draw too short for the
            // position or an unparsable ball all give -1.
            if (records == null || records.Count == 0 || position < 1 || position > MaxPosition(lotteryCode))
                return -1;
            var last = records[0];
            if (last?.Numbers == null || position > last.Numbers.Count)
                return -1;
            return ParseRecordBallNumber(last.Numbers[position - 1], lotteryCode);
        }

        /// <summary>动态一数：按遗漏 0 层窗口取底部动态数字</summary>
        public static string[] CalcNumberDynamicDisplay(List<DrawRecord> records, int queryNum, string lotteryCode)
        {
            // 保留重载签名尽量兼容旧调用；出块路径改用 CalcNumberDynamicDisplay(queryNum, 0, lotteryCode)
            return CalcNumberDynamicDisplay(queryNum, 0, null, null, true, lotteryCode);
        }

        /// <summary>动态一数底部格（10 列）：按遗漏层级取窗口序列，0 占位显示「--」（0–9 彩种的 0 是球号），10 显示为「0」</summary>
        public static string[] CalcNumberDynamicDisplay(int queryNum, int missStreak, string lotteryCode)
        {
            return CalcNumberDynamicDisplay(queryNum, missStreak, null, null, true, lotteryCode);
        }

        public static string[] CalcNumberDynamicDisplay(int queryNum, int missStreak,
            int[] beforeArr, int[] afterArr, bool loop, string lotteryCode)
        {
            var display = new string[10];
            for (int i = 0; i < 10; i++) display[i] = "--";

            // Default windows apply unless arrays are given; cells holding a non-ball, such as 0
            // padding under a 1–10 code, stay "--".
            int[] numbers = CalcNumberDynamicSequenceByMiss(queryNum, missStreak, beforeArr, afterArr, loop, lotteryCode);
            for (int i = 0; i < 10 && i < numbers.Length; i++)
            {
                // Ball 10 is written as 0, so every cell shows a single digit.
                if (IsValidBall(numbers[i], lotteryCode))
                    display[i] = numbers[i] == 10 ? "0" : numbers[i].ToString();
            }
            return display;
        }

        /// <summary>球号是否在指定动态窗口展示集合内（用于未中/命中颜色；centerBall=当前期球列数值）</summary>
        public static bool IsInDynamicNumberShowSet(int ball, int centerBall,
            int missStreak, int[] beforeArr, int[] afterArr, bool loop, string lotteryCode)
        {
            if (!IsValidBall(ball, lotteryCode) || !IsValidBall(centerBall, lotteryCode)) return false;

            GetDynamicNumberWindow(missStreak, beforeArr, afterArr, out int before, out int after);
            // The sequence carries fillers before the window, so skipping the surplus at the front
            // leaves only the window. Example for 1–10, centre 5, tier 0 (4 before, 3 after):
            // expected 8, ten valid cells, start index 2, so balls 1..8 count and 9 and 10 do not.
            int expectedCount = before + 1 + after;
            int[] seq = CalcNumberDynamicSequence(centerBall, before, after, loop, lotteryCode);
            int actualCount = 0;
            for (int i = 0; i < seq.Length; i++)
                if (IsValidBall(seq[i], lotteryCode)) actualCount++;

            int startIdx = Math.Max(0, actualCount - expectedCount);
            for (int i = startIdx; i < seq.Length; i++)
                if (seq[i] == ball) return true;

            return false;
        }

        public static bool IsInDynamicNumberShowSet(int ball, int centerBall, int missStreak, string lotteryCode)
        {
            return IsInDynamicNumberShowSet(ball, centerBall, missStreak, null, null, true, lotteryCode);
        }

        // ==================== 综合方案（8 种窗口 / 三档排序 / 信号跟随） ====================

        public static bool IsBallInCenteredWindow(int ball, int centerBall, int before, int after,
            bool loop, string lotteryCode)
        {
            // Same test as IsInDynamicNumberShowSet but with explicit before and after instead of
            // a miss tier; those are only raised to 0 here and not capped at 9.
            if (!IsValidBall(ball, lotteryCode) || !IsValidBall(centerBall, lotteryCode)) return false;
            if (before < 0) before = 0;
            if (after < 0) after = 0;

            int expectedCount = before + 1 + after;
            int[] seq = CalcNumberDynamicSequence(centerBall, before, after, loop, lotteryCode);
            int actualCount = 0;
            for (int i = 0; i < seq.Length; i++)
                if (IsValidBall(seq[i], lotteryCode)) actualCount++;

            int startIdx = Math.Max(0, actualCount - expectedCount);
            for (int i = startIdx; i < seq.Length; i++)
                if (seq[i] == ball) return true;

            return false;
        }

        /// <summary>启用单球附带的前后方案号（如 "234"）是否含被查号，用于跨窗口未中/命中显示</summary>
        public static bool IsBallInEightCodeString(int ball, string eightCodes, string lotteryCode)
        {
            if (!IsValidBall(ball, lotteryCode) || string.IsNullOrEmpty(eightCodes)) return false;
            foreach (char c in eightCodes)
            {
                int digit;
                if (c < '0' || c > '9') continue;
                // Each digit is one ball, and under a 1–10 code "0" stands for 10, matching how
                // CalcNumberDynamicDisplay prints 10; e.g. "234" holds balls 2, 3 and 4, and
                // non-digit characters are ignored.
                digit = c == '0' && !IsZeroBasedLottery(lotteryCode) ? 10 : c - '0';
                if (digit == ball) return true;
            }
            return false;
        }

        /// <summary>按遗漏层级 + 三档排序取窗口（order 长度 3，对应层级 0/1/2）</summary>
        public static void GetDynamicNumberWindowByOrder(int missStreak, int[] schemeOrder,
            int[] beforeArr, int[] afterArr, out int before, out int after)
        {
            int m = missStreak;
            if (m < 0) m = 0;
            if (m > 2) m = 2;
            // The tier selects an entry of schemeOrder naming one of the eight schemes; e.g. order
            // {3, 2, 5} with missStreak 1 uses scheme 2. A null or short order falls back to the
            // tier number, and the index is clamped to 0..7.
            int schemeIdx = m;
            if (schemeOrder != null && m < schemeOrder.Length)
                schemeIdx = schemeOrder[m];
            if (schemeIdx < 0) schemeIdx = 0;
            if (schemeIdx >= 8) schemeIdx = 7;
            GetDynamicSchemeWindow(schemeIdx, beforeArr, afterArr, out before, out after);
        }

        /// <summary>统计清单末期权重：末期 N，次末 N-1…首期 1（evalPeriods≤0 时各期权重 1）</summary>
        public static int GetDynamicEvalPeriodWeight(int periodIndex, int evalPeriods)
        {
            // periodIndex 0 is the newest period; with evalPeriods 5 the weights run 5, 4, 3, 2,
            // 1, and any index past the window still gets 1.
            if (evalPeriods <= 0) return 1;
            return Math.Max(1, evalPeriods - periodIndex);
        }

        /// <summary>加权满分 = sum(1..evalPeriods) × 名次数（与 CountDynamicSchemeHitsWeighted 口径一致）</summary>
        public static int GetDynamicWeightedScoreMax(int evalPeriods, string lotteryCode)
        {
            // Example: evalPeriods 5 under a 1–10 code gives 15 × 10 = 150; zero or negative
            // periods still give one point per position.
            int positions = Math.Max(1, MaxPosition(lotteryCode));
            return Math.Max(1, evalPeriods * (evalPeriods + 1) / 2) * positions;
        }

        public static int GetSchemeDirectionBias(int schemeIndex, int[] beforeArr, int[] afterArr)
        {
            // Positive means the window reaches further towards lower balls and negative further
            // towards higher ones; e.g. 4 before and 3 after gives 1.
            GetDynamicSchemeWindow(schemeIndex, beforeArr, afterArr, out int before, out int after);
            return before - after;
        }

        /// <summary>
        /// 最近 evalPeriods 期内，本期球号落入以上一期同名次球号为中心的「前 before 后 after」窗口的期数。
        /// </summary>
        public static int CountDynamicSchemeHits(List<DrawRecord> records, int position,
            int before, int after, int evalPeriods, bool loop, string lotteryCode)
        {
            if (records == null || evalPeriods <= 0) return 0;
            if (position < 1 || position > MaxPosition(lotteryCode)) return 0;

            int hits = 0;
            // Each period pairs a draw with the one before it, so n draws give at most n-1 checks;
            // with 0 or 1 records the loop does not run.
            int periods = Math.Min(evalPeriods, records.Count - 1);
            for (int periodIdx = 0; periodIdx < periods; periodIdx++)
            {
                var lastRecord = records[periodIdx];
                var prevRecord = records[periodIdx + 1];
                if (lastRecord?.Numbers == null || prevRecord?.Numbers == null) continue;
                if (position > lastRecord.Numbers.Count || position > prevRecord.Numbers.Count) continue;

                // The older draw supplies the centre and the newer draw is tested, both at the
                // same 1-based position.
                int drawn = ParseRecordBallNumber(lastRecord.Numbers[position - 1], lotteryCode);
                int center = ParseRecordBallNumber(prevRecord.Numbers[position - 1], lotteryCode);
                if (drawn >= 0 && center >= 0 && IsBallInCenteredWindow(drawn, center, before, after, loop, lotteryCode))
                    hits++;
            }

            return hits;
        }

        /// <summary>同 CountDynamicSchemeHits，命中按期权重（最新期 evalPeriods…）累加</summary>
        public static int CountDynamicSchemeHitsWeighted(List<DrawRecord> records, int position,
            int before, int after, int evalPeriods, bool loop, string lotteryCode)
        {
            if (records == null || evalPeriods <= 0) return 0;
            if (position < 1 || position > MaxPosition(lotteryCode)) return 0;

            int score = 0;
            // Same pairing as CountDynamicSchemeHits; a hit at periodIdx 0 adds evalPeriods and
            // each older hit adds one less, down to 1.
            int periods = Math.Min(evalPeriods, records.Count - 1);
            for (int periodIdx = 0; periodIdx < periods; periodIdx++)
            {
                var lastRecord = records[periodIdx];
                var prevRecord = records[periodIdx + 1];
                if (lastRecord?.Numbers == null || prevRecord?.Numbers == null) continue;
                if (position > lastRecord.Numbers.Count || position > prevRecord.Numbers.Count) continue;

                int drawn = ParseRecordBallNumber(lastRecord.Numbers[position - 1], lotteryCode);
                int center = ParseRecordBallNumber(prevRecord.Numbers[position - 1], lotteryCode);
                if (drawn >= 0 && center >= 0 && IsBallInCenteredWindow(drawn, center, before, after, loop, lotteryCode))
                    score += GetDynamicEvalPeriodWeight(periodIdx, evalPeriods);
            }

            return score;
        }

        /// <summary>方案「连接」准确性：按期遍历，遗漏层级从 0 起；命中时（continueOnHit）归零，未中时（continueOnMiss）+1 至多 2；返回加权命中分。</summary>
        public static int CountDynamicTierChainHitsWeighted(List<DrawRecord> records, int position,
            int[] schemeOrder, int[] beforeArr, int[] afterArr,
            int evalPeriods, bool continueOnMiss, bool continueOnHit, bool loop, string lotteryCode)
        {
            if (records == null || schemeOrder == null || schemeOrder.Length < 3) return 0;
            if (evalPeriods <= 0 || position < 1 || position > MaxPosition(lotteryCode)) return 0;

            // missStreak is the tier state carried from period to period, starting at tier 0 for
            // the newest pair.
            int missStreak = 0;
            int score = 0;
            // Up to records.Count periods run; the oldest draw has no earlier draw to centre on
            // and is skipped by the null check below.
            int periods = Math.Min(evalPeriods, records.Count);

            for (int periodIdx = 0; periodIdx < periods; periodIdx++)
            {
                var lastRecord = records[periodIdx];
                var prevRecord = periodIdx + 1 < records.Count ? records[periodIdx + 1] : null;
                if (lastRecord?.Numbers == null || prevRecord?.Numbers == null) continue;
                if (position > lastRecord.Numbers.Count || position > prevRecord.Numbers.Count) continue;

                int center = ParseRecordBallNumber(prevRecord.Numbers[position - 1], lotteryCode);
                int drawn = ParseRecordBallNumber(lastRecord.Numbers[position - 1], lotteryCode);
                if (center < 0 || drawn < 0) continue;

                // The window depends on the current tier, so a miss can move the next period to
                // another scheme. Example with order {3, 2, 5}, continueOnMiss on and
                // continueOnHit off: period 0 misses under scheme 3, period 1 uses scheme 2, a
                // further miss moves to scheme 5, and it stays there because hits do not reset the
                // tier.
                GetDynamicNumberWindowByOrder(missStreak, schemeOrder, beforeArr, afterArr,
                    out int before, out int after);
                if (IsBallInCenteredWindow(drawn, center, before, after, loop, lotteryCode))
                {
                    score += GetDynamicEvalPeriodWeight(periodIdx, evalPeriods);
                    if (continueOnHit) missStreak = 0;
                }
                else if (continueOnMiss)
                {
                    // The tier tops out at 2; with continueOnMiss off it never rises.
                    missStreak = Math.Min(2, missStreak + 1);
                }
            }

            return score;
        }

        /// <summary>
        /// Same walk as CountDynamicTierChainHitsWeighted, except each hit adds 1 instead of its
        /// period weight.
        /// </summary>
        public static int CountDynamicTierChainHits(List<DrawRecord> records, int position,
            int[] schemeOrder, int[] beforeArr, int[] afterArr,
            int evalPeriods, bool continueOnMiss, bool continueOnHit, bool loop, string lotteryCode)
        {
            if (records == null || schemeOrder == null || schemeOrder.Length < 3) return 0;
            if (evalPeriods <= 0 || position < 1 || position > MaxPosition(lotteryCode)) return 0;

            int missStreak = 0;
            int score = 0;
            int periods = Math.Min(evalPeriods, records.Count);

            for (int periodIdx = 0; periodIdx < periods; periodIdx++)
            {
                var lastRecord = records[periodIdx];
                var prevRecord = periodIdx + 1 < records.Count ? records[periodIdx + 1] : null;
                if (lastRecord?.Numbers == null || prevRecord?.Numbers == null) continue;
                if (position > lastRecord.Numbers.Count || position > prevRecord.Numbers.Count) continue;

                int center = ParseRecordBallNumber(prevRecord.Numbers[position - 1], lotteryCode);
                int drawn = ParseRecordBallNumber(lastRecord.Numbers[position - 1], lotteryCode);
                if (center < 0 || drawn < 0) continue;

                GetDynamicNumberWindowByOrder(missStreak, schemeOrder, beforeArr, afterArr,
                    out int before, out int after);
                if (IsBallInCenteredWindow(drawn, center, before, after, loop, lotteryCode))
                {
                    score++;
                    if (continueOnHit) missStreak = 0;
                }
                else if (continueOnMiss)
                {
                    missStreak = Math.Min(2, missStreak + 1);
                }
            }

            return score;
        }

        /// <summary>
        /// Sums the weighted chain score over positions 1..MaxPosition, always with wrap-around
        /// windows.
        /// </summary>
        public static int CountDynamicTierChainHitsAllPositionsWeighted(List<DrawRecord> records,
            int[] schemeOrder, int[] beforeArr, int[] afterArr,
            int evalPeriods, bool continueOnMiss, bool continueOnHit, string lotteryCode)
        {
            if (records == null || schemeOrder == null) return 0;
            int score = 0;
            int positionCount = MaxPosition(lotteryCode);
            for (int pos = 1; pos <= positionCount; pos++)
            {
                score += CountDynamicTierChainHitsWeighted(records, pos, schemeOrder, beforeArr, afterArr,
                    evalPeriods, continueOnMiss, continueOnHit, loop: true, lotteryCode);
            }
            return score;
        }

        public static int CountDynamicTierChainHitsAllPositions(List<DrawRecord> records,
            int[] schemeOrder, int[] beforeArr, int[] afterArr,
            int evalPeriods, bool continueOnMiss, bool continueOnHit, string lotteryCode)
        {
            if (records == null || schemeOrder == null) return 0;
            int score = 0;
            int positionCount = MaxPosition(lotteryCode);
            for (int pos = 1; pos <= positionCount; pos++)
            {
                score += CountDynamicTierChainHits(records, pos, schemeOrder, beforeArr, afterArr,
                    evalPeriods, continueOnMiss, continueOnHit, loop: true, lotteryCode);
            }
            return score;
        }

        /// <summary>
        /// Compares element by element and, on a common prefix, puts the shorter array first; null
        /// sorts after any array. E.g. {1, 4, 0} precedes {2, 0, 1}.
        /// </summary>
        private static int CompareSchemeOrderLex(int[] a, int[] b)
        {
            if (a == null && b == null) return 0;
            if (a == null) return 1;
            if (b == null) return -1;
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int c = a[i].CompareTo(b[i]);
                if (c != 0) return c;
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// A valid order is exactly three distinct scheme indexes in 0..7, e.g. {3, 2, 5}; {3, 3,
        /// 5} and {3, 2, 8} both fail.
        /// </summary>
        public static bool IsValidDynamicSchemeOrder(int[] order)
        {
            if (order == null || order.Length != 3) return false;
            var used = new bool[8];
            foreach (int v in order)
            {
                if (v < 0 || v >= 8 || used[v]) return false;
                used[v] = true;
            }
            return true;
        }

        public static int ComputeTierAssignmentBonus(int[] order, int[] beforeArr, int[] afterArr)
        {
            if (order == null || order.Length < 3) return 0;

            var fixedCat = new[] { 0, 1, 2 }; // 0窄 / 1中 / 2宽
            int bonus = 0;
            // Each tier earns 45 when its scheme's category equals the tier number, 18 when it is
            // category 0 instead, and 6 otherwise, so the three tiers give at most 135.
            for (int tier = 0; tier < 3; tier++)
            {
                int cat = AppSettings.GetSchemeCategory(order[tier], beforeArr, afterArr);
                if (cat == fixedCat[tier])
                    bonus += 45;
                else if (cat == 0)
                    bonus += 18;
                else
                    bonus += 6;
            }

            int b0 = GetSchemeDirectionBias(order[0], beforeArr, afterArr);
            int b1 = GetSchemeDirectionBias(order[1], beforeArr, afterArr);
            int b2 = GetSchemeDirectionBias(order[2], beforeArr, afterArr);
            // Adds the spread of direction biases across tiers, capped at 30; e.g. biases 1, -1, 2
            // add 2 + 3 = 5. The whole bonus is therefore at most 165.
            bonus += Math.Min(30, Math.Abs(b0 - b1) + Math.Abs(b1 - b2));
            return bonus;
        }

        public static int ScoreDynamicSchemeOrderAssignment(List<DrawRecord> records, int[] order,
            int[] beforeArr, int[] afterArr, int evalPeriods, bool continueOnMiss, bool continueOnHit,
            string lotteryCode)
        {
            int chainTotal = CountDynamicTierChainHitsAllPositionsWeighted(records, order,
                beforeArr, afterArr, evalPeriods, continueOnMiss, continueOnHit, lotteryCode);
            // Multiplying the chain score by 1000 keeps it dominant: the bonus tops out at 165, so
            // it only separates orders with equal chain scores.
            return chainTotal * 1000 + ComputeTierAssignmentBonus(order, beforeArr, afterArr);
        }

        /// <summary>方案参与层级排序时，从 8 种窗口方案里选命中最多的。</summary>
        public static int PickBestSchemeForTierBoost(List<DrawRecord> records, int position,
            int[] beforeArr, int[] afterArr, int evalPeriods, string lotteryCode)
        {
            // Ranks by plain hit count at this one position and takes the first scheme; an empty
            // list or a position below 1 gives 0.
            if (records == null || records.Count == 0 || position < 1) return 0;

            int[] rank = RankDynamicSchemes(records, position, beforeArr, afterArr, evalPeriods, lotteryCode);
            return rank != null && rank.Length >= 1 ? rank[0] : 0;
        }

        public static int[] BuildTierBoostedSchemeOrder(int[] schemeOrder, int tierSlot, int schemeIndex)
        {
            // Works on a copy, so the caller's array is never changed; a null or short order
            // starts from the default. The slot is clamped to 0..2, while schemeIndex is written
            // as given.
            var order = schemeOrder != null ? (int[])schemeOrder.Clone() : CreateDefaultDynamicSchemeOrder();
            if (order.Length < 3) order = CreateDefaultDynamicSchemeOrder();
            int slot = Math.Max(0, Math.Min(2, tierSlot));
            order[slot] = schemeIndex;
            return order;
        }

        /// <summary>统计 8 种方案窗口：命中次数降序（同分按序号升序），返回前三。</summary>
        public static int[] RankDynamicSchemes(List<DrawRecord> records, int position,
            int[] beforeArr, int[] afterArr, int evalPeriods, string lotteryCode)
        {
            return RankDynamicSchemes(records, position, beforeArr, afterArr, evalPeriods, lotteryCode, null);
        }

        public static int[] RankDynamicSchemes(List<DrawRecord> records, int position,
            int[] beforeArr, int[] afterArr, int evalPeriods, string lotteryCode, int[] hitCountsOut)
        {
            const int schemeCount = 8;
            var idx = new int[schemeCount];
            var hits = new int[schemeCount];
            for (int i = 0; i < schemeCount; i++)
            {
                idx[i] = i;
                GetDynamicSchemeWindow(i, beforeArr, afterArr, out int before, out int after);
                // Each of the eight schemes is scored by plain hits at one position with
                // wrap-around windows.
                hits[i] = CountDynamicSchemeHits(records, position, before, after, evalPeriods, loop: true, lotteryCode);
            }

            // Raw hit counts are copied out only when the caller's array holds all eight.
            if (hitCountsOut != null && hitCountsOut.Length >= schemeCount)
            {
                for (int i = 0; i < schemeCount; i++)
                    hitCountsOut[i] = hits[i];
            }

            // Sorts scheme indexes by hits descending, then index ascending; e.g. hits {4, 7, 7,
            // 2, 0, 0, 0, 0} give the order 1, 2, 0, which are the three returned.
            Array.Sort(idx, (a, b) =>
            {
                int cmp = hits[b].CompareTo(hits[a]);
                return cmp != 0 ? cmp : a.CompareTo(b);
            });
            return new[] { idx[0], idx[1], idx[2] };
        }

        /// <summary>全名次加权命中：各名次按期权重（最新期 N…最早期 1）相加，每名次最大 N(N+1)/2（N=evalPeriods）</summary>
        public static void FillDynamicSchemeHitCountsAllPositions(List<DrawRecord> records,
            int[] beforeArr, int[] afterArr, int evalPeriods, string lotteryCode, int[] hitCountsOut)
        {
            const int schemeCount = 8;
            // Results go straight into hitCountsOut; a null array or one shorter than eight is
            // left untouched.
            if (hitCountsOut == null || hitCountsOut.Length < schemeCount) return;

            int positionCount = MaxPosition(lotteryCode);
            for (int i = 0; i < schemeCount; i++)
            {
                GetDynamicSchemeWindow(i, beforeArr, afterArr, out int before, out int after);
                int total = 0;
                // Each scheme total sums weighted hits over all positions, so it never exceeds
                // GetDynamicWeightedScoreMax for the same evalPeriods.
                for (int pos = 1; pos <= positionCount; pos++)
                    total += CountDynamicSchemeHitsWeighted(records, pos, before, after, evalPeriods, loop: true, lotteryCode);
                hitCountsOut[i] = total;
            }
        }

        public static int[] RankDynamicSchemesAllPositions(List<DrawRecord> records,
            int[] beforeArr, int[] afterArr, int evalPeriods, string lotteryCode, int[] hitCountsOut)
        {
            // By default misses raise the tier and hits leave it where it is.
            return RankDynamicSchemesAllPositions(records, beforeArr, afterArr, evalPeriods, lotteryCode,
                hitCountsOut, continueOnMiss: true, continueOnHit: false);
        }

        public static int[] RankDynamicSchemesAllPositions(List<DrawRecord> records,
            int[] beforeArr, int[] afterArr, int evalPeriods, string lotteryCode, int[] hitCountsOut,
            bool continueOnMiss, bool continueOnHit)
        {
            const int schemeCount = 8;
            // hitCountsOut receives the per-scheme weighted hits; the order chosen below is scored
            // by the tier chain instead.
            FillDynamicSchemeHitCountsAllPositions(records, beforeArr, afterArr, evalPeriods, lotteryCode, hitCountsOut);

            int bestScore = -1;
            int[] bestOrder = CreateDefaultDynamicSchemeOrder();
            // Tries all 8 × 7 × 6 = 336 ordered triples of distinct schemes, each scored over
            // every position, so the cost grows with positions × periods × 336.
            for (int t0 = 0; t0 < schemeCount; t0++)
            for (int t1 = 0; t1 < schemeCount; t1++)
            {
                if (t1 == t0) continue;
                for (int t2 = 0; t2 < schemeCount; t2++)
                {
                    if (t2 == t0 || t2 == t1) continue;
                    var order = new[] { t0, t1, t2 };
                    int score = ScoreDynamicSchemeOrderAssignment(records, order, beforeArr, afterArr,
                        evalPeriods, continueOnMiss, continueOnHit, lotteryCode);
                    // bestScore starts at -1, so the first triple always replaces the default;
                    // equal scores keep the lexicographically smallest triple.
                    if (score > bestScore || (score == bestScore && CompareSchemeOrderLex(order, bestOrder) < 0))
                    {
                        bestScore = score;
                        bestOrder = order;
                    }
                }
            }

            return new[] { bestOrder[0], bestOrder[1], bestOrder[2] };
        }

        /// <summary>按方案序号取前/后窗口（用户自定义列表，长度不足时用默认表）</summary>
        public static void GetDynamicSchemeWindow(int schemeIndex, int[] beforeArr, int[] afterArr,
            out int before, out int after)
        {
            var dflB = AppSettings.CreateDefaultDynamicBefore();
            var dflA = AppSettings.CreateDefaultDynamicAfter();
            int i = schemeIndex;
            if (i < 0) i = 0;
            if (i >= 8) i = 7;
            // The index is clamped to 0..7; a caller array overrides the AppSettings defaults only
            // for indexes it covers, and both sides are clamped to 0..9 like the tier windows.
            before = beforeArr != null && i < beforeArr.Length ? beforeArr[i] : dflB[i];
            after = afterArr != null && i < afterArr.Length ? afterArr[i] : dflA[i];
            if (before < 0) before = 0;
            if (before > 9) before = 9;
            if (after < 0) after = 0;
            if (after > 9) after = 9;
        }

        public static string FormatDynamicSchemeWindow(int scheme, int[] beforeArr, int[] afterArr)
        {
            GetDynamicSchemeWindow(scheme, beforeArr, afterArr, out int before, out int after);
            // Example: 4 before and 3 after give 前4后3.
            return $"前{before}后{after}";
        }

        /// <summary>最优方案文案：窗口 + 落入分域（窄/中/宽），供统计预览与查询面板共用</summary>
        public static string FormatDynamicSchemeWindowWithCategory(int scheme, int[] beforeArr, int[] afterArr)
        {
            return FormatDynamicSchemeWindow(scheme, beforeArr, afterArr)
                   + "·" + AppSettings.GetSchemeCategoryLabel(scheme, beforeArr, afterArr);
        }

        public static string FormatDynamicSchemeMap(int[] schemeOrder, int[] beforeArr, int[] afterArr,
            int[] hitCounts, int scoreMax = 0)
        {
            var order = schemeOrder != null ? schemeOrder : CreateDefaultDynamicSchemeOrder();
            var labels = new[] { "初始", "未中1", "未中2" };
            var sb = new System.Text.StringBuilder();
            for (int tier = 0; tier < 3; tier++)
            {
                // One line per tier: label, arrow, window, then the score; hitCounts is indexed by
                // scheme, not by tier. E.g. order {3, 2, 5} with hitCounts[3] = 40 and scoreMax
                // 150 starts with 初始←, the window of scheme 3 and (分40/150).
                int scheme = tier < order.Length ? order[tier] : tier;
                if (tier > 0) sb.AppendLine();
                sb.Append(labels[tier]);
                sb.Append("←");
                sb.Append(FormatDynamicSchemeWindow(scheme, beforeArr, afterArr));
                // A score appears only when hitCounts covers that scheme; scoreMax 0 drops the
                // "/max" part.
                if (hitCounts != null && scheme >= 0 && scheme < hitCounts.Length)
                {
                    if (scoreMax > 0)
                        sb.Append($"(分{hitCounts[scheme]}/{scoreMax})");
                    else
                        sb.Append($"(分{hitCounts[scheme]})");
                }
            }
            return sb.ToString();
        }

        public static int[] CreateDefaultDynamicSchemeOrder()
        {
            // Returns a new array on each call, so callers may change it; tiers 0, 1 and 2 start
            // on schemes 3, 2 and 5.
            return new[] { 3, 2, 5 };
        }
    }
}
