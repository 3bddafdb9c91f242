/*
 * Scores ten prediction schemes against past draws and picks those that would have caught the
 * actual ball most often. SchemeArena.RankSchemes walks AllSchemes and asks ScoreSchemeAtPosition
 * about each position, then sorts by weighted hits. Each hit is tested by calling
 * PredictEightBalls on the history older than the target draw, with the previous draw's ball at
 * that position as the center. SchemeListStick instead replays a newest-first draw list of up to
 * 40 draws from oldest to newest, counts hits per period, and keeps the scheme with the most
 * full-hit periods. ArenaContext carries the dynamic arrays and miss streaks, and SchemeListStick
 * clones it per scheme so one scheme's changes stay out of the next.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LotteryMonitor
{
    /// <summary>
    /// Scheme tournament: 10 prediction schemes share one backtest window
    /// and are ranked by distance-weighted hits over all positions.
    /// PerPositionBest gives the best scheme for each single position.
    /// </summary>
    internal static class SchemeArena
    {
        /// <summary>
        /// Recent-issue window given to the schemes that read a limited subset; SelectIssueSubset
        /// falls back to all records when fewer exist.
        /// </summary>
        public const int DefaultIssueCount = 40;
        /// <summary>
        /// How many recent unique numbers PredictRecentTrackEight treats as tracked and excludes
        /// from its prediction.
        /// </summary>
        public const int RecentUniqueCount = 8;
        /// <summary>
        /// Count passed to each scheme's ball extraction except DynamicCapture, whose length comes
        /// from its window; FormatEightCodeString also writes at most this many digits.
        /// </summary>
        public const int ShowCount = 8;
        /// <summary>
        /// How many schemes RankTopSchemesAtPosition keeps for each position.
        /// </summary>
        public const int TopSchemeCount = 3;
        /// <summary>
        /// Streak length handed to the linked-streak display for the LinkedStreak scheme.
        /// </summary>
        public const int LinkedStreakLen = 3;

        /// <summary>
        /// Declaration order matters: CompareEntries and PickBestFromDrawList break score ties in
        /// favour of the lower enum value, so reordering members changes which scheme wins a tie.
        /// </summary>
        public enum SchemeKind
        {
            PositionHot,
            PositionMissing,
            Baseline,
            Hybrid,
            DynamicCapture,
            RecentTrack,
            PositionCount,
            SmartAiFull,
            LinkedStreak,
            NumberQuery
        }

        /// <summary>
        /// Static description of one scheme: its kind, display name and the issue window that
        /// SelectIssueSubset applies.
        /// </summary>
        public sealed class SchemeDef
        {
            public SchemeKind Kind;
            public string Name = "";
            /// <summary>方案取用的近期期数；0 表示使用全部记录。</summary>
            public int IssueCount;

            public SchemeDef(SchemeKind kind, string name, int issueCount)
            {
                Kind = kind;
                Name = name;
                IssueCount = issueCount;
            }
        }

        /// <summary>
        /// Inputs shared by every scheme call in one ranking or replay. Each array starts as a
        /// fresh default or clone, so editing one context leaves DefaultPositionCountIssues and
        /// other contexts alone. MissStreaksByPosition is read through GetMissStreakForPosition,
        /// which clamps it to 0..2; EvalPeriods is used only when RankSchemes receives evalPeriods
        /// of zero or less.
        /// </summary>
        public sealed class ArenaContext
        {
            public int[] DynamicSchemeOrder = StatsAnalysis.CreateDefaultDynamicSchemeOrder();
            public int[] BeforeArr = AppSettings.CreateDefaultDynamicBefore();
            public int[] AfterArr = AppSettings.CreateDefaultDynamicAfter();
            public int[] MissStreaksByPosition = new int[10];
            /// <summary>位置次数方案使用的各档查号期数。</summary>
            public int[] PositionCountIssueCounts = (int[])DefaultPositionCountIssues.Clone();
            /// <summary>
            /// In SimulateSchemeOnDrawList a miss raises the DynamicCapture streak only while this
            /// is true, and ContinueOnHit likewise gates resetting it after a hit; both also go to
            /// the dynamic chain scoring.
            /// </summary>
            public bool ContinueOnMiss = true;
            /// <summary>统一回测窗口（默认 5 期）。</summary>
            public int EvalPeriods = 5;
            public bool ContinueOnHit;
        }

        /// <summary>
        /// One scheme's score. MaxScore is the whole-draw maximum from StatsAnalysis in RankSchemes
        /// and evalPeriods×(evalPeriods+1)/2 in per-position rankings, e.g. 15 for 5 periods.
        /// </summary>
        public sealed class RankEntry
        {
            public SchemeKind Kind;
            public string Name = "";
            public int WeightedScore;
            public int MaxScore;
        }

        /// <summary>
        /// All is sorted best first and Best is its head; the per-position arrays are indexed by
        /// position minus one.
        /// </summary>
        public sealed class RankResult
        {
            public RankEntry? Best;
            public RankEntry[] All = Array.Empty<RankEntry>();
            public SchemeKind[] PerPositionBest = Array.Empty<SchemeKind>();
            /// <summary>该位置 EvalPeriods 期加权分（本位满分为 EvalPeriods×(EvalPeriods+1)/2）排序前三的方案（分高者在前）。</summary>
            public RankEntry[][] PerPositionTop = Array.Empty<RankEntry[]>();
        }

        /// <summary>
        /// Candidate list iterated by every ranking and by PickBestFromDrawList; an IssueCount of 0
        /// makes SelectIssueSubset hand back the whole record list.
        /// </summary>
        public static readonly SchemeDef[] AllSchemes =
        {
            new SchemeDef(SchemeKind.PositionHot, "位置查询", DefaultIssueCount),
            new SchemeDef(SchemeKind.PositionMissing, "位置动态", DefaultIssueCount),
            new SchemeDef(SchemeKind.Baseline, "基线对照", 0),
            new SchemeDef(SchemeKind.Hybrid, "自动切换", DefaultIssueCount),
            new SchemeDef(SchemeKind.DynamicCapture, "动态捕捉", 0),
            new SchemeDef(SchemeKind.RecentTrack, "近期号码", 0),
            new SchemeDef(SchemeKind.PositionCount, "位置次数", 0),
            new SchemeDef(SchemeKind.SmartAiFull, "AI数据", 0),
            new SchemeDef(SchemeKind.LinkedStreak, "连号查询", DefaultIssueCount),
            new SchemeDef(SchemeKind.NumberQuery, "号码模式", DefaultIssueCount)
        };

        /// <summary>
        /// Default tier issue counts for PositionCount; ArenaContext clones this array so a context
        /// can change its tiers without touching the shared default.
        /// </summary>
        public static readonly int[] DefaultPositionCountIssues = { 40, 80, 120 };

        /// <summary>
        /// 在统一回测窗口内为全部方案打分排序，并给出每个位置的最佳方案与前三方案。
        /// </summary>
        public static RankResult RankSchemes(
            List<DrawRecord> records,
            string lotteryCode,
            ArenaContext? ctx,
            int evalPeriods)
        {
            // A null context gets defaults, and evalPeriods of zero or less falls back to the
            // context's window, which is 5 unless changed.
            ctx ??= new ArenaContext();
            if (evalPeriods <= 0)
                evalPeriods = ctx.EvalPeriods;

            // maxPos is clamped to 1 so the per-position arrays always have a slot; evalPeriods 5
            // gives maxPerPosition 5×6/2 = 15.
            int maxPos = Math.Max(1, StatsAnalysis.MaxPosition(lotteryCode));
            int maxPerPosition = Math.Max(1, evalPeriods * (evalPeriods + 1) / 2);
            // One maximum shared by all overall entries, taken from the dynamic scoring's own
            // formula.
            int maxScoreFull = StatsAnalysis.GetDynamicWeightedScoreMax(evalPeriods, lotteryCode);

            var list = new List<RankEntry>();
            foreach (var def in AllSchemes)
            {
                int score = ScoreSchemeAllPositions(records, lotteryCode, def, ctx, evalPeriods);
                list.Add(new RankEntry
                {
                    Kind = def.Kind,
                    Name = def.Name,
                    WeightedScore = score,
                    MaxScore = maxScoreFull
                });
            }

            // Highest score first, ties by lower SchemeKind; Best is the head of this list.
            list.Sort(CompareEntries);
            var perPos = new SchemeKind[maxPos];
            var perTop = new RankEntry[maxPos][];
            // Each position is ranked on its own, so the best scheme for a position can differ
            // from the overall Best.
            for (int p = 1; p <= maxPos; p++)
            {
                perTop[p - 1] = RankTopSchemesAtPosition(
                    records,
                    p,
                    lotteryCode,
                    ctx,
                    evalPeriods,
                    maxPerPosition,
                    out SchemeKind posBestKind);
                perPos[p - 1] = posBestKind;
            }

            return new RankResult
            {
                Best = list.Count > 0 ? list[0] : null,
                All = list.ToArray(),
                PerPositionBest = perPos,
                PerPositionTop = perTop
            };
        }

        /// <summary>
        /// Scores every scheme at one position, sorts with CompareEntries, reports the winner
        /// through bestKind and returns up to TopSchemeCount entries, highest first. bestKind stays
        /// PositionHot only when there is nothing to rank.
        /// </summary>
        public static RankEntry[] RankTopSchemesAtPosition(
            List<DrawRecord> records,
            int position,
            string lotteryCode,
            ArenaContext? ctx,
            int evalPeriods,
            int maxScorePerPosition,
            out SchemeKind bestKind)
        {
            bestKind = SchemeKind.PositionHot;
            var list = new List<RankEntry>();
            foreach (var def in AllSchemes)
            {
                int score = ScoreSchemeAtPosition(records, position, lotteryCode, def, ctx, evalPeriods);
                list.Add(new RankEntry
                {
                    Kind = def.Kind,
                    Name = def.Name,
                    WeightedScore = score,
                    MaxScore = maxScorePerPosition
                });
            }

            list.Sort(CompareEntries);
            if (list.Count > 0)
                bestKind = list[0].Kind;

            int take = Math.Min(TopSchemeCount, list.Count);
            var top = new RankEntry[take];
            for (int i = 0; i < take; i++)
                top[i] = list[i];
            return top;
        }

        /// <summary>
        /// Higher WeightedScore first; equal scores fall back to ascending SchemeKind, so distinct
        /// kinds never compare equal and the order does not depend on sort stability. Example: two
        /// schemes both at 12 rank PositionHot before Baseline.
        /// </summary>
        private static int CompareEntries(RankEntry a, RankEntry b)
        {
            int c = b.WeightedScore.CompareTo(a.WeightedScore);
            return c != 0 ? c : a.Kind.CompareTo(b.Kind);
        }

        /// <summary>所有位置的加权命中分之和。</summary>
        public static int ScoreSchemeAllPositions(
            List<DrawRecord> records,
            string lotteryCode,
            SchemeDef def,
            ArenaContext? ctx,
            int evalPeriods)
        {
            // At least two records are needed because every scored draw is paired with the draw
            // before it.
            if (records == null || records.Count < 2 || def == null)
                return 0;

            // A MaxPosition of zero or less runs no loop and leaves the sum at 0.
            int maxPos = StatsAnalysis.MaxPosition(lotteryCode);
            int sum = 0;
            for (int pos = 1; pos <= maxPos; pos++)
                sum += ScoreSchemeAtPosition(records, pos, lotteryCode, def, ctx, evalPeriods);
            return sum;
        }

        /// <summary>
        /// 单位置、单方案在统一窗口内的距离加权命中分。
        /// </summary>
        public static int ScoreSchemeAtPosition(
            List<DrawRecord> records,
            int position,
            string lotteryCode,
            SchemeDef def,
            ArenaContext? ctx,
            int evalPeriods)
        {
            // Positions outside 1..MaxPosition, a missing definition or a non-positive window
            // score 0 instead of throwing.
            if (records == null || evalPeriods <= 0 || position < 1 || position > StatsAnalysis.MaxPosition(lotteryCode) || def == null)
                return 0;

            // DynamicCapture is scored entirely by StatsAnalysis's chain counter instead of the
            // loop below; context arrays fall back to defaults when ctx is null.
            if (def.Kind == SchemeKind.DynamicCapture)
            {
                int[] orderArena = ctx?.DynamicSchemeOrder ?? StatsAnalysis.CreateDefaultDynamicSchemeOrder();
                int[] beforeArena = ctx?.BeforeArr ?? AppSettings.CreateDefaultDynamicBefore();
                int[] afterArena = ctx?.AfterArr ?? AppSettings.CreateDefaultDynamicAfter();
                return StatsAnalysis.CountDynamicTierChainHitsWeighted(
                    records,
                    position,
                    orderArena,
                    beforeArena,
                    afterArena,
                    evalPeriods,
                    ctx?.ContinueOnMiss ?? true,
                    ctx?.ContinueOnHit ?? false,
                    true,
                    lotteryCode);
            }

            int hits = 0;
            // Records run newest first: draw d is the target and d+1 the draw before it, so at
            // most Count-1 pairs exist. Example: evalPeriods 5 with 3 records scores d = 0 and 1
            // only; an empty list gives n = -1 and no loop.
            int n = Math.Min(evalPeriods, records.Count - 1);
            for (int d = 0; d < n; d++)
            {
                var target = records[d];
                var prev = records[d + 1];
                // Pairs with missing numbers or too few positions earn nothing for that period.
                if (target?.Numbers == null || prev?.Numbers == null)
                    continue;
                if (position > target.Numbers.Count || position > prev.Numbers.Count)
                    continue;

                int actual = StatsAnalysis.ParseRecordBallNumber(target.Numbers[position - 1], lotteryCode);
                int prevBall = StatsAnalysis.ParseRecordBallNumber(prev.Numbers[position - 1], lotteryCode);
                // A ball that does not parse to a positive number leaves the period unscored.
                if (actual <= 0 || prevBall <= 0)
                    continue;

                // The prediction sees only draws from d+1 onward, so the target draw never enters
                // its own forecast; the previous ball is the center NumberQuery follows.
                var hist = SliceRecordsFromIndex(records, d + 1);
                int miss = GetMissStreakForPosition(ctx, position);
                var predicted = PredictEightBalls(hist, position, prevBall, lotteryCode, def, ctx, miss);
                if (predicted != null && predicted.Contains(actual))
                {
                    // Each hit adds the weight StatsAnalysis gives distance d from the newest
                    // draw; misses add nothing.
                    hits += StatsAnalysis.GetDynamicEvalPeriodWeight(d, evalPeriods);
                }
            }
            return hits;
        }

        /// <summary>
        /// Resolves kind through FindScheme, which returns the first scheme for an unknown kind,
        /// then runs the definition overload.
        /// </summary>
        public static List<int> PredictEightBalls(
            List<DrawRecord> records,
            int position,
            int centerBall,
            string lotteryCode,
            SchemeKind kind,
            ArenaContext? ctx,
            int missStreak)
        {
            return PredictEightBalls(records, position, centerBall, lotteryCode, FindScheme(kind), ctx, missStreak);
        }

        /// <summary>
        /// Returns one scheme's candidate balls for a position in the order its display lists them;
        /// an empty list means no prediction. Callers pass records newest first without the draw
        /// being predicted, centerBall is the previous ball at this position, and missStreak only
        /// affects DynamicCapture.
        /// </summary>
        public static List<int> PredictEightBalls(
            List<DrawRecord> records,
            int position,
            int centerBall,
            string lotteryCode,
            SchemeDef def,
            ArenaContext? ctx,
            int missStreak)
        {
            if (def == null || records == null || records.Count == 0 || position < 1)
                return new List<int>();

            // subset holds the newest IssueCount draws, or all of them when IssueCount is 0 or
            // covers the list; Baseline, PositionCount and RecentTrack read the full records
            // instead.
            var subset = SelectIssueSubset(records, def.IssueCount);

            switch (def.Kind)
            {
                case SchemeKind.PositionHot:
                    return TakeTopFromDisplay(StatsAnalysis.CalcPositionHotDisplay(subset, position, lotteryCode), ShowCount, lotteryCode);

                case SchemeKind.PositionMissing:
                    return TakeTopFromDisplay(StatsAnalysis.CalcMissingDisplay(subset, position, lotteryCode), ShowCount, lotteryCode);

                case SchemeKind.Baseline:
                {
                    string[] display = StatsAnalysis.CalcBaselinePositionDisplay(records, position, lotteryCode);
                    return StatsAnalysis.ExtractBaselineTopBalls(display, ShowCount, lotteryCode);
                }

                case SchemeKind.Hybrid:
                case SchemeKind.SmartAiFull:
                {
                    // SmartAiFull shares the hybrid display but always over all records, while
                    // Hybrid uses its own 40-issue window.
                    int hybridCount = def.Kind == SchemeKind.SmartAiFull ? 0 : def.IssueCount;
                    var hybridSubset = SelectIssueSubset(records, hybridCount);
                    return TakeTopFromDisplay(StatsAnalysis.CalcPositionHybridDisplay(hybridSubset, position, lotteryCode), ShowCount, lotteryCode);
                }

                case SchemeKind.DynamicCapture:
                    // Position and history play no part here; the result depends only on the
                    // center ball, miss streak and context windows.
                    return PredictDynamicCaptureEight(centerBall, missStreak, ctx, lotteryCode);

                case SchemeKind.RecentTrack:
                    return PredictRecentTrackEight(records, position, lotteryCode);

                case SchemeKind.PositionCount:
                {
                    // 位置次数：按各档查号期数汇总排序。
                    int[] issueCounts = ctx?.PositionCountIssueCounts ?? DefaultPositionCountIssues;
                    // Reads the full records rather than subset, since each tier applies its own
                    // issue count; tiers come from the context or the 40/80/120 default.
                    return TakeTopFromDisplay(StatsAnalysis.CalcPositionCountAggregateDisplay(records, issueCounts, position, lotteryCode), ShowCount, lotteryCode);
                }

                case SchemeKind.LinkedStreak:
                {
                    // Built from the newest IssueCount draws with a streak length of
                    // LinkedStreakLen.
                    return TakeTopFromDisplay(StatsAnalysis.CalcLinkedStreakTierDisplay(subset, LinkedStreakLen, lotteryCode), ShowCount, lotteryCode);
                }

                case SchemeKind.NumberQuery:
                {
                    // Without a previous ball there is nothing to follow, so NumberQuery gives no
                    // prediction.
                    if (centerBall <= 0)
                        return new List<int>();
                    return TakeTopFromDisplay(StatsAnalysis.CalcNumberFollowDisplay(subset, centerBall, lotteryCode), ShowCount, lotteryCode);
                }
            }

            // Reached only for a SchemeKind value outside the cases above.
            return new List<int>();
        }

        /// <summary>
        /// Predicts the balls absent from the recent RecentUniqueCount numbers at this position,
        /// lowest first. Example: with balls 1 to 10 and 8 tracked, only 2 remain, so the
        /// query-grid display is used instead.
        /// </summary>
        private static List<int> PredictRecentTrackEight(List<DrawRecord> records, int position, string lotteryCode)
        {
            var track = new HashSet<int>(
                StatsAnalysis.CollectRecentTrackUniqueNumbers(records, position, RecentUniqueCount, lotteryCode));
            int minB = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxB = StatsAnalysis.MaxBallNumber(lotteryCode);
            var untracked = new List<int>();
            for (int b = minB; b <= maxB; b++)
            {
                if (!track.Contains(b))
                    untracked.Add(b);
            }

            if (untracked.Count >= ShowCount)
                return untracked.GetRange(0, ShowCount);

            // 不足 8 个时改用近期号码查询网格取号。
            return TakeTopFromDisplay(StatsAnalysis.CalcRecentTrackQueryGridDisplay(records, position, ShowCount, lotteryCode), ShowCount, lotteryCode);
        }

        /// <summary>以中心号码为准，按遗漏档位取动态区间内的号码。</summary>
        private static List<int> PredictDynamicCaptureEight(int centerBall, int missStreak, ArenaContext? ctx, string lotteryCode)
        {
            // Needs a positive center ball and at least three order entries before the window
            // lookup; otherwise nothing is predicted.
            if (centerBall <= 0 || ctx?.DynamicSchemeOrder == null || ctx.DynamicSchemeOrder.Length < 3)
                return new List<int>();
            int[] before = ctx.BeforeArr ?? AppSettings.CreateDefaultDynamicBefore();
            int[] after = ctx.AfterArr ?? AppSettings.CreateDefaultDynamicAfter();
            // Window widths come from StatsAnalysis, chosen by the miss streak through the
            // configured order and before/after arrays.
            StatsAnalysis.GetDynamicNumberWindowByOrder(missStreak, ctx.DynamicSchemeOrder, before, after, out int windowBefore, out int windowAfter);
            int[] seq = StatsAnalysis.CalcNumberDynamicSequence(centerBall, windowBefore, windowAfter, true, lotteryCode);
            var balls = new List<int>();
            for (int j = 0; j < seq.Length; j++)
                if (seq[j] > 0) balls.Add(seq[j]);
            // Keeps the last need positive entries of the sequence. Example: widths 2 and 3 give
            // need 6; eight positive entries return entries 2 to 7, while four return all four.
            int need = windowBefore + 1 + windowAfter;
            int start = Math.Max(0, balls.Count - need);
            return balls.GetRange(start, Math.Min(need, balls.Count - start));
        }

        private static List<int> TakeTopFromDisplay(string[] display, int count, string lotteryCode)
        {
            return ExtractBallNumbersFromDisplay(display, lotteryCode, count);
        }

        /// <summary>
        /// Reads cells in order and keeps the first line of each as a ball, stopping at maxCount;
        /// empty cells, "--" placeholders and non-positive parses are skipped, so the result may be
        /// shorter than maxCount.
        /// </summary>
        public static List<int> ExtractBallNumbersFromDisplay(string[] display, string lotteryCode, int maxCount = 10)
        {
            var list = new List<int>();
            if (display == null)
                return list;
            for (int i = 0; i < display.Length && list.Count < maxCount; i++)
            {
                string cell = display[i];
                if (string.IsNullOrEmpty(cell) || cell == "--")
                    continue;
                var lines = cell.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0)
                    continue;
                int ball = StatsAnalysis.ParseRecordBallNumber(lines[0].Trim(), lotteryCode);
                if (ball > 0)
                    list.Add(ball);
            }
            return list;
        }

        /// <summary>
        /// Returns the caller's own list instance when no trimming is needed; otherwise
        /// StatsAnalysis.TakeIssues picks issueCount draws.
        /// </summary>
        private static List<DrawRecord> SelectIssueSubset(List<DrawRecord> records, int issueCount)
        {
            if (records == null)
                return new List<DrawRecord>();
            if (issueCount <= 0 || issueCount >= records.Count)
                return records;
            return StatsAnalysis.TakeIssues(records, issueCount);
        }

        /// <summary>从 index 开始的历史窗口（含该期及更早），用于「上一期号码」作为中心球。</summary>
        private static List<DrawRecord> SliceRecordsFromIndex(List<DrawRecord> records, int startIndex)
        {
            // An index of 0 or less returns the same list instance and one past the end returns an
            // empty list. Example: 10 records from index 3 give a new list of the 7 draws at
            // indices 3 to 9.
            if (records == null || startIndex <= 0)
                return records ?? new List<DrawRecord>();
            if (startIndex >= records.Count)
                return new List<DrawRecord>();
            return records.GetRange(startIndex, records.Count - startIndex);
        }

        /// <summary>
        /// Clamps the stored streak into 0..2, e.g. 5 becomes 2 and -1 becomes 0; missing data or
        /// an out-of-range position reads as 0.
        /// </summary>
        private static int GetMissStreakForPosition(ArenaContext? ctx, int position)
        {
            if (ctx?.MissStreaksByPosition == null || position < 1 || position > ctx.MissStreaksByPosition.Length)
                return 0;
            return Math.Max(0, Math.Min(2, ctx.MissStreaksByPosition[position - 1]));
        }

        /// <summary>把前八个号码拼成一串，两位号码记作 0。</summary>
        public static string FormatEightCodeString(IList<int> balls)
        {
            // Only the first ShowCount balls are written, so nine balls still produce eight
            // characters.
            if (balls == null || balls.Count == 0)
                return "";
            var sb = new StringBuilder();
            int take = Math.Min(ShowCount, balls.Count);
            for (int i = 0; i < take; i++)
            {
                int ball = balls[i];
                sb.Append(ball >= 10 ? "0" : ball.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Linear search by kind; an unknown kind yields AllSchemes[0], so callers never receive
        /// null.
        /// </summary>
        public static SchemeDef FindScheme(SchemeKind kind)
        {
            for (int i = 0; i < AllSchemes.Length; i++)
            {
                if (AllSchemes[i].Kind == kind)
                    return AllSchemes[i];
            }
            return AllSchemes[0];
        }

        public static string GetSchemeName(SchemeKind kind)
        {
            return FindScheme(kind).Name;
        }

        /// <summary>
        /// A missing per-position array or an out-of-range position falls back to the overall best
        /// kind, and to PositionHot when there is no result.
        /// </summary>
        public static SchemeKind GetPerPositionBest(RankResult result, int position)
        {
            if (result?.PerPositionBest == null || position < 1 || position > result.PerPositionBest.Length)
                return result?.Best?.Kind ?? SchemeKind.PositionHot;
            return result.PerPositionBest[position - 1];
        }
    }

    /// <summary>
    /// 在最近开奖列表上逐期回测各方案，选出当前最优方案。
    /// 回测窗口固定 40 期，不随方案竞技场 EvalPeriods 改变。
    /// </summary>
    internal static class SchemeListStick
    {
        /// <summary>回测窗口期数。</summary>
        public const int StickWindowDraws = 40;
        public const int ConsecutiveMissToReplace = 3;
        /// <summary>
        /// Fewest draws PickBestFromDrawList needs before trying any scheme.
        /// </summary>
        public const int MinDrawListCount = 6;
        /// <summary>
        /// Hits per fully tracked period that count toward Hit8PlusCount.
        /// </summary>
        public const int StrongHitThreshold = 8;

        /// <summary>
        /// Replay totals. The threshold counts include only periods where every position was
        /// tracked, while TotalHitSum and PeriodHitCounts include every period with at least one
        /// tracked position.
        /// </summary>
        public sealed class SimResult
        {
            public int FullHitCount;
            public int Hit9PlusCount;
            public int Hit8PlusCount;
            public int TotalHitSum;
            public int PeriodCount;
            public int[] PeriodHitCounts = Array.Empty<int>();
        }

        /// <summary>
        /// Winning scheme with its replay counts; DynamicSchemeOrder is set only for DynamicCapture
        /// and holds a copy of the order ranked over this window.
        /// </summary>
        public sealed class PickResult
        {
            public SchemeArena.SchemeKind Kind = SchemeArena.SchemeKind.PositionHot;
            public string Name;
            public int[]? DynamicSchemeOrder;
            public int FullHitCount;
            public int Hit9PlusCount;
            public int Hit8PlusCount;
            public int TotalHitSum;
        }

        /// <summary>
        /// 在开奖列表窗口内选当前最优方案：满分命中次数 > 9+ 次数 > 8+ 次数 > 总命中数。
        /// <paramref name="excludeKind"/> 用于排除指定方案。
        /// </summary>
        public static PickResult? PickBestFromDrawList(
            List<DrawRecord> drawListNewestFirst,
            string lotteryCode,
            SchemeArena.ArenaContext? baseCtx,
            SchemeArena.SchemeKind? excludeKind = null)
        {
            // A null base context or fewer than six draws means no pick.
            if (drawListNewestFirst == null || drawListNewestFirst.Count < MinDrawListCount || baseCtx == null)
                return null;

            var window = TakeWindow(drawListNewestFirst, StickWindowDraws);
            if (window.Count < MinDrawListCount)
                return null;

            // Periods for the dynamic order ranking, one less than the window and never below 1;
            // e.g. 40 draws give 39.
            int n = Math.Max(1, Math.Min(StickWindowDraws, window.Count - 1));
            PickResult? best = null;
            SimResult? bestSim = null;

            foreach (var def in SchemeArena.AllSchemes)
            {
                if (excludeKind.HasValue && def.Kind == excludeKind.Value)
                    continue;

                // Each scheme gets its own clone so DynamicCapture's reranked order stays out of
                // the base settings and later schemes.
                var ctx = CloneContext(baseCtx);
                int[]? dynOrder = null;
                if (def.Kind == SchemeArena.SchemeKind.DynamicCapture)
                {
                    var dynHits = new int[8];
                    // DynamicCapture reranks its order over this window before replaying with it;
                    // BeforeArr and AfterArr are non-null here because CloneContext fills
                    // defaults.
                    dynOrder = ctx.DynamicSchemeOrder = StatsAnalysis.RankDynamicSchemesAllPositions(
                        window,
                        ctx.BeforeArr!,
                        ctx.AfterArr!,
                        n,
                        lotteryCode,
                        dynHits,
                        ctx.ContinueOnMiss,
                        ctx.ContinueOnHit);
                }

                var sim = SimulateSchemeOnDrawList(window, lotteryCode, def.Kind, ctx);
                // Compares full hits, 9+, 8+ and total hits in turn; a complete tie keeps the
                // lower SchemeKind.
                if (best == null || CompareSimResult(sim, bestSim) > 0
                    || (CompareSimResult(sim, bestSim) == 0 && def.Kind < best.Kind))
                {
                    bestSim = sim;
                    best = new PickResult
                    {
                        Kind = def.Kind,
                        Name = def.Name,
                        DynamicSchemeOrder = dynOrder != null ? (int[])dynOrder.Clone() : null,
                        FullHitCount = sim.FullHitCount,
                        Hit9PlusCount = sim.Hit9PlusCount,
                        Hit8PlusCount = sim.Hit8PlusCount,
                        TotalHitSum = sim.TotalHitSum
                    };
                }
            }

            return best;
        }

        /// <summary>
        /// Summarises the full, 9+ and 8+ hit period counts; null gives an empty string.
        /// </summary>
        public static string FormatPickScore(PickResult? pick)
        {
            if (pick == null)
                return "";
            return "10/10×" + pick.FullHitCount + " ·9+×" + pick.Hit9PlusCount + " ·8+×" + pick.Hit8PlusCount;
        }

        /// <summary>
        /// True only when some positions were tracked, hits reach maxPos and no position went
        /// untracked; e.g. maxPos 10 with 10 tracked and 10 hits is true, with 9 tracked it is
        /// false.
        /// </summary>
        public static bool IsPeriodFullHit(int hitCount, int trackCount, int maxPos)
        {
            return trackCount > 0
                && hitCount >= maxPos
                && !(trackCount < maxPos);
        }

        /// <summary>
        /// Null ranks below any result; otherwise the sign of the first differing count among full
        /// hits, 9+, 8+ and total hits decides.
        /// </summary>
        private static int CompareSimResult(SimResult? a, SimResult? b)
        {
            if (a == null && b == null)
                return 0;
            if (a == null)
                return -1;
            if (b == null)
                return 1;
            if (a.FullHitCount != b.FullHitCount)
                return a.FullHitCount.CompareTo(b.FullHitCount);
            if (a.Hit9PlusCount != b.Hit9PlusCount)
                return a.Hit9PlusCount.CompareTo(b.Hit9PlusCount);
            if (a.Hit8PlusCount != b.Hit8PlusCount)
                return a.Hit8PlusCount.CompareTo(b.Hit8PlusCount);
            return a.TotalHitSum.CompareTo(b.TotalHitSum);
        }

        /// <summary>
        /// 按开奖列表逐期回测（旧→新），不自动换方案。
        /// </summary>
        public static SimResult SimulateSchemeOnDrawList(
            List<DrawRecord> drawListNewestFirst,
            string lotteryCode,
            SchemeArena.SchemeKind kind,
            SchemeArena.ArenaContext? ctx)
        {
            var sim = new SimResult();
            if (drawListNewestFirst == null || drawListNewestFirst.Count < 2)
                return sim;

            int maxPos = StatsAnalysis.MaxPosition(lotteryCode);
            // Copies before reversing so the caller's list keeps its newest-first order; chrono[0]
            // is the oldest draw.
            var chrono = new List<DrawRecord>(drawListNewestFirst);
            chrono.Reverse();

            // Per-position miss streak carried across periods, starting at 0 and used only by
            // DynamicCapture.
            var missPerPos = new int[maxPos];
            bool continueOnMiss = ctx?.ContinueOnMiss ?? true;
            bool continueOnHit = ctx?.ContinueOnHit ?? false;
            var periodHits = new List<int>();

            // Each step predicts chrono[pred] from draws up to chrono[pred-1]; the oldest draw
            // serves only as history.
            for (int pred = 1; pred < chrono.Count; pred++)
            {
                var target = chrono[pred];
                var prev = chrono[pred - 1];
                if (target?.Numbers == null || prev?.Numbers == null)
                    continue;

                // History runs newest first from chrono[pred-1] back to the oldest, the same order
                // SchemeArena passes to PredictEightBalls.
                var hist = BuildHistoryNewestFirst(chrono, pred - 1);
                int periodHit = 0;
                int trackCount = 0;

                for (int pos = 1; pos <= maxPos; pos++)
                {
                    if (pos > target.Numbers.Count || pos > prev.Numbers.Count)
                        continue;

                    int actual = StatsAnalysis.ParseRecordBallNumber(target.Numbers[pos - 1], lotteryCode);
                    int prevBall = StatsAnalysis.ParseRecordBallNumber(prev.Numbers[pos - 1], lotteryCode);
                    if (actual <= 0 || prevBall <= 0)
                        continue;

                    // Counts positions where both draws give usable balls; only these can hit.
                    trackCount++;
                    // 动态捕捉必须跨期保持下一滤芯；不能把「哪个方案命中」当作滤芯状态。
                    int missStreak = kind == SchemeArena.SchemeKind.DynamicCapture
                        ? missPerPos[pos - 1]
                        : GetMissStreakForPosition(ctx, pos);
                    var predicted = SchemeArena.PredictEightBalls(hist, pos, prevBall, lotteryCode, kind, ctx, missStreak);
                    if (predicted != null && predicted.Contains(actual))
                    {
                        periodHit++;
                        // A hit resets the streak only when ContinueOnHit is set; otherwise the
                        // streak carries over unchanged.
                        if (kind == SchemeArena.SchemeKind.DynamicCapture && continueOnHit)
                            missPerPos[pos - 1] = 0;
                    }
                    else if (kind == SchemeArena.SchemeKind.DynamicCapture && continueOnMiss)
                    {
                        // A miss raises the streak by one up to 2 while ContinueOnMiss is set,
                        // e.g. three misses in a row give 1, 2, 2.
                        missPerPos[pos - 1] = Math.Min(2, missPerPos[pos - 1] + 1);
                    }
                }

                // Periods with no tracked position are left out of every count.
                if (trackCount > 0)
                {
                    periodHits.Add(periodHit);
                    sim.PeriodCount++;
                    sim.TotalHitSum += periodHit;

                    // Threshold counts need all maxPos positions tracked. Example with maxPos 10:
                    // 9 hits count for 9+ and 8+ but not as a full hit, and 10 hits count for all
                    // three.
                    if (trackCount >= maxPos)
                    {
                        if (periodHit >= maxPos)
                            sim.FullHitCount++;
                        if (periodHit >= 9)
                            sim.Hit9PlusCount++;
                        if (periodHit >= StrongHitThreshold)
                            sim.Hit8PlusCount++;
                    }
                }
            }

            sim.PeriodHitCounts = periodHits.ToArray();
            return sim;
        }

        /// <summary>
        /// Copies the newest maxDraws entries; a shorter list is taken whole.
        /// </summary>
        private static List<DrawRecord> TakeWindow(List<DrawRecord> drawListNewestFirst, int maxDraws)
        {
            if (drawListNewestFirst == null)
                return new List<DrawRecord>();
            int take = Math.Min(maxDraws, drawListNewestFirst.Count);
            return drawListNewestFirst.GetRange(0, take);
        }

        /// <summary>
        /// Walks back from newestIndexInclusive to 0, so the result runs newest first and includes
        /// that index.
        /// </summary>
        private static List<DrawRecord> BuildHistoryNewestFirst(List<DrawRecord> chronoOldestFirst, int newestIndexInclusive)
        {
            var hist = new List<DrawRecord>();
            for (int i = newestIndexInclusive; i >= 0; i--)
                hist.Add(chronoOldestFirst[i]);
            return hist;
        }

        /// <summary>
        /// Same clamp as SchemeArena's version: the stored streak is limited to 0..2 and missing
        /// data reads as 0.
        /// </summary>
        private static int GetMissStreakForPosition(SchemeArena.ArenaContext? ctx, int position)
        {
            if (ctx?.MissStreaksByPosition == null || position < 1 || position > ctx.MissStreaksByPosition.Length)
                return 0;
            return Math.Max(0, Math.Min(2, ctx.MissStreaksByPosition[position - 1]));
        }

        /// <summary>
        /// Copies each array so a scheme can change its clone freely; null arrays become defaults
        /// except MissStreaksByPosition, which stays null, and PositionCountIssueCounts is assigned
        /// by reference, so both contexts share that array.
        /// </summary>
        private static SchemeArena.ArenaContext CloneContext(SchemeArena.ArenaContext src)
        {
            if (src == null)
                return new SchemeArena.ArenaContext();
            return new SchemeArena.ArenaContext
            {
                DynamicSchemeOrder = src.DynamicSchemeOrder != null ? (int[])src.DynamicSchemeOrder.Clone() : StatsAnalysis.CreateDefaultDynamicSchemeOrder(),
                BeforeArr = src.BeforeArr != null ? (int[])src.BeforeArr.Clone() : AppSettings.CreateDefaultDynamicBefore(),
                AfterArr = src.AfterArr != null ? (int[])src.AfterArr.Clone() : AppSettings.CreateDefaultDynamicAfter(),
                ContinueOnMiss = src.ContinueOnMiss,
                ContinueOnHit = src.ContinueOnHit,
                EvalPeriods = src.EvalPeriods,
                PositionCountIssueCounts = src.PositionCountIssueCounts,
                MissStreaksByPosition = src.MissStreaksByPosition != null ? (int[])src.MissStreaksByPosition.Clone() : null
            };
        }
    }
}
