/*
 * Picks the eight-digit bet codes shown for each dynamic-number position, choosing among four
 * sources: a list-sticky scheme chosen from the left draw list, a local window tier-boosted on a
 * miss streak, the per-position winner of the scheme arena ranking, and the plain local dynamic
 * window. RunSchemeArenaRank stores _arenaRankResult, which BuildDynamicAiPositionContexts and
 * GetArenaOrLocalCodesForPosition later read. The list-sticky state lives in the _listSticky*
 * fields. ScheduleListStickyPick evaluates candidates on a pool thread and posts the result back
 * with BeginInvoke. UpdateListStickyLiveMiss counts periods that are not full hits, and
 * TryReplaceListStickyIfNeeded uses that count to trigger a new pick that excludes the current
 * scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds one context per dynamic row that resolves to a position of 1 or more and has a
        /// positive center ball. Each context holds the tier, the window label and the codes the
        /// app would show locally. When the arena is enabled, it also holds up to TopSchemeCount
        /// top-ranked arena schemes with their scores and eight-code predictions.
        /// </summary>
        private DynamicAiPositionContext[] BuildDynamicAiPositionContexts(
            List<DrawRecord> records,
            string? lotteryCode,
            int[]? beforeArr,
            int[]? afterArr)
        {
            var list = new List<DynamicAiPositionContext>();
            // The shared order must exist before any row falls back to it through the ??
            // expressions below.
            EnsureDynamicSharedSchemeOrder();
            bool useArena = GetDynamicArenaEnabled();
            // One arena context is built for the whole call and reused for every top-scheme
            // prediction of every row.
            var arenaCtx = BuildArenaContext();
            foreach (var row in EnumerateDynamicFunctionRows())
            {
                int position = ResolveDynamicRowPosition(row, lotteryCode);
                if (position < 1)
                    continue;
                // The row's last recorded center is preferred; the ball drawn at this position in
                // records[0] is used only when no positive center is stored.
                int center = row.DynamicLastCenter;
                if (center <= 0 && records != null && records.Count > 0)
                    center = GetBallAtPosition(records, 0, position, lotteryCode);
                if (center <= 0)
                    continue;

                EnsureDynamicSchemeOrder(row);
                // The miss streak is clamped before it picks a window, so the tier index and the
                // window both use the same bounded value.
                ClampDynamicMissStreak(row);
                StatsAnalysis.GetDynamicNumberWindowByOrder(row.DynamicMissStreak, row.DynamicSchemeOrder ?? _dynamicSharedSchemeOrder, beforeArr, afterArr, out _, out _);
                // Maps the streak onto one of three tiers, 0 to 2; for example, a streak of 5
                // gives tier 2 and a negative streak gives tier 0.
                int tierIdx = Math.Max(0, Math.Min(2, row.DynamicMissStreak));
                string windowLabel = StatsAnalysis.FormatDynamicSchemeWindow(
                    (row.DynamicSchemeOrder ?? _dynamicSharedSchemeOrder)![tierIdx],
                    beforeArr,
                    afterArr);
                // Read even when the arena is disabled, but the name is only used when useArena is
                // true.
                var bestKind = SchemeArena.GetPerPositionBest(_arenaRankResult, position);
                var entry = new DynamicAiPositionContext
                {
                    Position = position,
                    CenterBall = center,
                    MissStreak = row.DynamicMissStreak,
                    TierName = FormatDynamicTierName(row.DynamicMissStreak),
                    WindowLabel = windowLabel,
                    LocalCodes = GetArenaOrLocalCodesForPosition(
                        position,
                        center,
                        row.DynamicMissStreak,
                        row.DynamicSchemeOrder ?? _dynamicSharedSchemeOrder,
                        beforeArr,
                        afterArr,
                        lotteryCode,
                        records),
                    PerPositionBestName = useArena ? SchemeArena.GetSchemeName(bestKind) : "",
                    ArenaSynthesisMode = useArena && GetDynamicAiControlAll()
                };
                // PerPositionTop is indexed by position minus one, so positions beyond its length
                // get no top-scheme entries.
                if (useArena && _arenaRankResult?.PerPositionTop != null && position <= _arenaRankResult.PerPositionTop.Length)
                {
                    SchemeArena.RankEntry[]? top = _arenaRankResult.PerPositionTop[position - 1];
                    if (top != null)
                    {
                        // Stops at the smaller of TopSchemeCount and the array length. Null slots
                        // are skipped, so the matching indexes in the entry's arrays keep their
                        // default values.
                        for (int ti = 0; ti < SchemeArena.TopSchemeCount && ti < top.Length; ti++)
                        {
                            var re = top[ti];
                            if (re == null) continue;
                            entry.TopSchemeNames[ti] = re.Name;
                            entry.TopSchemeScores[ti] = re.WeightedScore;
                            var pick8 = SchemeArena.PredictEightBalls(
                                records, position, center, lotteryCode, re.Kind, arenaCtx, row.DynamicMissStreak);
                            entry.TopSchemeCodes[ti] = SchemeArena.FormatEightCodeString(pick8);
                        }
                    }
                }
                list.Add(entry);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the local dynamic window around centerBall as a digit string. The window comes
        /// from the before/after sizes that the streak's tier selects in schemeOrder. Only the last
        /// before + 1 + after positive values of the sequence are kept, so with before 3 and after
        /// 4 at most eight digits result. An empty string is returned when the center is not
        /// positive or the order has fewer than three tiers.
        /// </summary>
        private static string BuildLocalDynamicShowCodes(
            int centerBall,
            int missStreak,
            int[]? schemeOrder,
            int[]? beforeArr,
            int[]? afterArr,
            string lotteryCode)
        {
            if (centerBall <= 0 || schemeOrder == null || schemeOrder.Length < 3)
                return "";
            StatsAnalysis.GetDynamicNumberWindowByOrder(missStreak, schemeOrder, beforeArr, afterArr, out int before, out int after);
            var seq = StatsAnalysis.CalcNumberDynamicSequence(centerBall, before, after, true, lotteryCode);
            var codes = new List<int>();
            // Non-positive values in the sequence are dropped before the tail is taken, so they
            // never use up a display slot.
            foreach (int v in seq)
            {
                if (v > 0)
                    codes.Add(v);
            }
            int show = before + 1 + after;
            // If fewer values than requested remain, start is 0 and the string comes out shorter
            // than eight characters, which callers reject with their Length == 8 checks.
            int start = Math.Max(0, codes.Count - show);
            var sb = new System.Text.StringBuilder();
            for (int i = start; i < codes.Count; i++)
            {
                int c = codes[i];
                // Each code becomes one character: values of 10 or more are written as "0", so
                // codes 9, 10, 1 yield "901".
                sb.Append(c >= 10 ? "0" : c.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the AI-chosen eight-digit code for the row's position into its hidden-number
        /// display, and returns false to leave the row alone. That happens when "control all" is
        /// off, when there are no AI codes, when the position is unresolved, or when the stored
        /// code is not exactly eight characters.
        /// </summary>
        private bool TryApplyDynamicAiCodesToRow(StatsRowUi row, string? lotteryCode)
        {
            if (!GetDynamicAiControlAll() || _dynamicAiPositionCodes.Count == 0)
                return false;
            int position = ResolveDynamicRowPosition(row, lotteryCode);
            if (position < 1)
                return false;
            if (!_dynamicAiPositionCodes.TryGetValue(position, out string? aiCodes) || aiCodes.Length != 8)
                return false;
            EnsureDynamicSharedSchemeOrder();
            int[]? beforeArr = GetDynamicBeforeSettings();
            int[]? afterArr = GetDynamicAfterSettings();
            // Only the before size is needed here; it lets ResolveDynamicCenterDigitIndex locate
            // which digit of the AI code marks the center.
            StatsAnalysis.GetDynamicNumberWindowByOrder(
                row.DynamicMissStreak,
                _dynamicSharedSchemeOrder,
                beforeArr,
                afterArr,
                out int before,
                out _);
            int displayIdx = ResolveDynamicCenterDigitIndex(aiCodes, before, row.DynamicLastCenter);
            SetHiddenNumbersPlainText(row, aiCodes, displayIdx, true, false);
            // The count box is overwritten only while it is read-only, so a user-editable count is
            // never changed by the AI path.
            if (row.HideCountBox != null && row.HideCountBox.ReadOnly)
                row.HideCountBox.Text = "8";
            return true;
        }

        /// <summary>
        /// Counts the positions where the AI returned an eight-character code that differs
        /// ordinally from the locally computed codes. A null LocalCodes is compared as an empty
        /// string, so any valid AI code counts as a change there. Positions without an AI entry are
        /// not counted.
        /// </summary>
        private int CountDynamicAiAdjustments(
            Dictionary<int, string> aiCodes,
            DynamicAiPositionContext[] contexts)
        {
            if (aiCodes == null || contexts == null || contexts.Length == 0)
                return 0;
            int n = 0;
            foreach (var ctx in contexts)
            {
                if (ctx == null)
                    continue;
                if (aiCodes.TryGetValue(ctx.Position, out string? aiCode) && aiCode.Length == 8)
                {
                    if (!string.Equals(aiCode, ctx.LocalCodes ?? "", StringComparison.Ordinal))
                        n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The checkbox wins only while the rule panel is visible; otherwise the saved setting
        /// decides, and a missing settings object means disabled.
        /// </summary>
        private bool GetDynamicArenaEnabled()
        {
            if (_positionSection?.DynamicArenaEnabledBox != null
                && _positionSection.DynamicRulePanel != null
                && _positionSection.DynamicRulePanel.Visible)
                return _positionSection.DynamicArenaEnabledBox.Checked;
            return _appSettings != null && _appSettings.DynamicArenaEnabled;
        }

        /// <summary>
        /// Same visibility rule as the arena flag, but here missing settings default to enabled.
        /// </summary>
        private bool GetDynamicListSchemeStickEnabled()
        {
            if (_positionSection?.DynamicListSchemeStickBox != null
                && _positionSection.DynamicRulePanel != null
                && _positionSection.DynamicRulePanel.Visible)
                return _positionSection.DynamicListSchemeStickBox.Checked;
            return _appSettings == null || _appSettings.DynamicListSchemeStickEnabled;
        }

        /// <summary>
        /// The sticky scheme is judged only against the records currently shown in the left draw
        /// list.
        /// </summary>
        private List<DrawRecord>? GetDrawListForSchemeStick()
        {
            return _listDisplayRecords;
        }

        /// <summary>
        /// Uses the draw list as history only when sticking is enabled and a sticky scheme is
        /// already chosen. Otherwise it uses the caller's fallback, or the stats query records if
        /// no fallback is given.
        /// </summary>
        private List<DrawRecord>? GetDynamicSchemeHistoryRecords(List<DrawRecord>? fallback = null)
        {
            if (GetDynamicListSchemeStickEnabled() && _listStickySchemeKind.HasValue)
            {
                var list = GetDrawListForSchemeStick();
                if (list != null && list.Count > 0)
                    return list;
            }

            return fallback ?? GetStatsQueryRecords();
        }

        /// <summary>
        /// Returns the draw-list entries that follow the entry whose DrawNumber matches. For
        /// example, with five entries and a match at index 1, it returns the three entries at
        /// indexes 2 to 4. A match on the last entry gives an empty list. A missing or unmatched
        /// draw number gives the whole list. When sticking is off or no scheme is stuck, the
        /// fallback slice is returned unchanged.
        /// </summary>
        private List<DrawRecord>? GetListHistoryBeforeDraw(string? drawNumber, List<DrawRecord>? fallbackSlice)
        {
            if (!GetDynamicListSchemeStickEnabled() || !_listStickySchemeKind.HasValue)
                return fallbackSlice;
            var list = GetDrawListForSchemeStick();
            if (list == null || list.Count == 0)
                return fallbackSlice;
            if (string.IsNullOrEmpty(drawNumber))
                return list;
            for (int i = 0; i < list.Count; i++)
            {
                if (!string.Equals(list[i].DrawNumber, drawNumber, StringComparison.Ordinal))
                    continue;
                if (i + 1 >= list.Count)
                    return new List<DrawRecord>();
                return list.GetRange(i + 1, list.Count - i - 1);
            }
            return list;
        }

        /// <summary>
        /// Restores the sticky state saved in a runtime snapshot. A null snapshot or a negative
        /// kind clears every sticky field.
        /// </summary>
        private void ApplyListStickyFromSnapshot(DynamicRuntimeSnapshot? snapshot)
        {
            if (snapshot == null || snapshot.ListStickyKind < 0)
            {
                _listStickySchemeKind = null;
                _listStickyDynamicOrder = null;
                _listStickyFullHitCount = 0;
                _listStickyHit9PlusCount = 0;
                _listStickyHit8PlusCount = 0;
                _listStickyConsecutiveMiss = 0;
                return;
            }

            // An unknown enum value clears only the kind; the counters and order keep their
            // previous values, but without a kind every sticky check treats the state as empty.
            if (!Enum.IsDefined(typeof(SchemeArena.SchemeKind), snapshot.ListStickyKind))
            {
                _listStickySchemeKind = null;
                return;
            }

            _listStickySchemeKind = (SchemeArena.SchemeKind)snapshot.ListStickyKind;
            // Counts loaded from the snapshot are clamped to zero or more.
            _listStickyFullHitCount = Math.Max(0, snapshot.ListStickyFullHitCount);
            _listStickyHit9PlusCount = Math.Max(0, snapshot.ListStickyHit9PlusCount);
            _listStickyHit8PlusCount = Math.Max(0, snapshot.ListStickyHit8PlusCount);
            _listStickyConsecutiveMiss = Math.Max(0, snapshot.ListStickyConsecutiveMiss);
            if (StatsAnalysis.IsValidDynamicSchemeOrder(snapshot.ListStickyDynamicOrder))
                _listStickyDynamicOrder = CloneDynamicSchemeOrder(snapshot.ListStickyDynamicOrder);
            else
                _listStickyDynamicOrder = null;
        }

        /// <summary>
        /// Installs a freshly picked sticky scheme with its hit counts and resets the live miss
        /// counter to zero. It logs the pick, then persists the state and redraws every stats row.
        /// A null pick does nothing.
        /// </summary>
        private void ApplyListStickyPickResult(SchemeListStick.PickResult? pick, int listCount, string reason)
        {
            if (pick == null)
                return;
            _listStickySchemeKind = pick.Kind;
            _listStickyFullHitCount = pick.FullHitCount;
            _listStickyHit9PlusCount = pick.Hit9PlusCount;
            _listStickyHit8PlusCount = pick.Hit8PlusCount;
            _listStickyConsecutiveMiss = 0;
            if (pick.DynamicSchemeOrder != null)
                _listStickyDynamicOrder = CloneDynamicSchemeOrder(pick.DynamicSchemeOrder);
            else
                _listStickyDynamicOrder = null;

            // The evaluation window shown in the log is capped by the list length; for example, a
            // window of 30 with a 12-draw list logs 12.
            int effPeriods = Math.Min(SchemeListStick.StickWindowDraws, listCount);
            AppendDynamicLog(
                "列表粘住[" + reason + "] → 「" + pick.Name + "」" + SchemeListStick.FormatPickScore(pick)
                + " (列表" + listCount + "期·评窗" + effPeriods + ")");

            // Only a DynamicCapture pick that carries its own order replaces the shared scheme
            // order and pushes it to all rows; other kinds leave the shared order as it is.
            if (pick.Kind == SchemeArena.SchemeKind.DynamicCapture && _listStickyDynamicOrder != null)
            {
                _dynamicSharedSchemeOrder = CloneDynamicSchemeOrder(_listStickyDynamicOrder);
                ApplySharedSchemeStateToAllRows();
            }

            int[]? beforeArr = GetDynamicBeforeSettings();
            int[]? afterArr = GetDynamicAfterSettings();
            UpdateDynamicSchemeMapLabel(
                _dynamicSharedSchemeOrder,
                beforeArr,
                afterArr,
                _dynamicSharedHitCounts,
                _dynamicSharedCycleCount);
            // Saving happens before the redraw, so the persisted state already holds the new pick.
            SaveDynamicRuntimeState();

            RefreshDynamicFeedbackPanel();
            // All rows are updated between Begin and End batch calls; the finally makes sure the
            // batch is closed even if a row update throws.
            BeginStatsGridBatchUpdate();
            try
            {
                foreach (var section in _statsSections)
                {
                    foreach (var row in section.Rows)
                        UpdateStatsRow(row);
                }
            }
            finally
            {
                EndStatsGridBatchUpdate();
            }
        }

        /// <summary>
        /// Starts a background evaluation of the candidate schemes over a copy of the draw list.
        /// excludeKind removes one scheme from the contest. Nothing starts when sticking is off or
        /// the list has fewer than MinDrawListCount draws.
        /// </summary>
        private void ScheduleListStickyPick(
            string reason,
            SchemeArena.SchemeKind? excludeKind = null)
        {
            if (!GetDynamicListSchemeStickEnabled())
                return;
            var records = GetDrawListForSchemeStick();
            if (records == null || records.Count < SchemeListStick.MinDrawListCount)
                return;
            string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
            // The worker gets its own copy of the list and a context built on the UI thread, so
            // later changes to _listDisplayRecords do not reach the running evaluation.
            var listCopy = records.ToList();
            var ctx = BuildArenaContext();
            // Each request takes a new serial; a result whose serial is no longer the latest is
            // dropped on arrival, so only the most recent request is applied.
            int serial = ++_listStickyPickSerial;
            _listStickyPickRunning = true;
            if (IsDynamicNumberQueryComboIndex(GetFunctionQueryComboIndex()))
                SetDynamicStatusText("列表方案评选中...", true);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var pick = SchemeListStick.PickBestFromDrawList(listCopy, lotteryCode, ctx, excludeKind);
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // The running flag is cleared before the serial check, so a stale result
                        // still ends the busy state.
                        _listStickyPickRunning = false;
                        if (serial != _listStickyPickSerial)
                            return;
                        if (pick != null)
                            ApplyListStickyPickResult(pick, listCopy.Count, reason);
                        if (IsDynamicNumberQueryComboIndex(GetFunctionQueryComboIndex()))
                            SetDynamicStatusText("列表方案评选完成", false);
                    }));
                }
                catch
                {
                    // If posting to the UI thread throws, for example because the window handle no
                    // longer exists, the flag is cleared from the worker thread so later picks are
                    // not blocked forever.
                    _listStickyPickRunning = false;
                }
            });
        }

        /// <summary>
        /// Called after each period while a scheme is stuck. A full hit across trackCount and the
        /// position count resets the miss counter; any other result adds one, capped at 8.
        /// </summary>
        private void UpdateListStickyLiveMiss(int hitCount, int trackCount, string lotteryCode)
        {
            if (!GetDynamicListSchemeStickEnabled() || !_listStickySchemeKind.HasValue || trackCount <= 0)
                return;

            int positionCount = StatsAnalysis.MaxPosition(lotteryCode);
            if (SchemeListStick.IsPeriodFullHit(hitCount, trackCount, positionCount))
            {
                _listStickyConsecutiveMiss = 0;
                return;
            }

            _listStickyConsecutiveMiss = Math.Min(8, _listStickyConsecutiveMiss + 1);
        }

        /// <summary>
        /// Starts a replacement pick once the consecutive-miss count reaches
        /// ConsecutiveMissToReplace. The current scheme is passed as the excluded kind. Nothing
        /// happens while a pick is already running.
        /// </summary>
        private bool TryReplaceListStickyIfNeeded(string lotteryCode)
        {
            if (!GetDynamicListSchemeStickEnabled() || !_listStickySchemeKind.HasValue || _listStickyPickRunning)
                return false;
            if (_listStickyConsecutiveMiss < SchemeListStick.ConsecutiveMissToReplace)
                return false;
            var records = GetDrawListForSchemeStick();
            if (records == null || records.Count < SchemeListStick.MinDrawListCount)
                return false;
            var bad = _listStickySchemeKind.Value;
            // The counter is reset before scheduling, so the next call does not schedule a second
            // replacement while this one is pending.
            _listStickyConsecutiveMiss = 0;
            ScheduleListStickyPick(
                "粘住后连" + SchemeListStick.ConsecutiveMissToReplace + "期非10/10",
                bad);
            return true;
        }

        /// <summary>
        /// Starts the first sticky pick once the draw list is long enough. This happens only while
        /// the dynamic-number query is selected, no scheme is stuck yet and no pick is running.
        /// </summary>
        private void TryEnsureListStickyOnListUpdate()
        {
            if (!IsDynamicNumberQueryComboIndex(GetFunctionQueryComboIndex())
                || _listStickySchemeKind.HasValue
                || _listStickyPickRunning)
                return;
            var list = GetDrawListForSchemeStick();
            if (list == null || list.Count < SchemeListStick.MinDrawListCount)
                return;
            ScheduleListStickyPick("开奖列表就绪");
        }

        /// <summary>
        /// Builds the status-line text for the sticky scheme: a progress message while the first
        /// pick runs, an empty string when nothing is stuck, and otherwise the scheme name with its
        /// hit counts, the list size, the window and the miss counter against its limit.
        /// </summary>
        private string FormatListStickyBrief()
        {
            if (!GetDynamicListSchemeStickEnabled())
                return "";
            int n = _listDisplayRecords?.Count ?? 0;
            int effPeriods = Math.Min(SchemeListStick.StickWindowDraws, n);
            if (_listStickyPickRunning && !_listStickySchemeKind.HasValue)
                return "列表方案评选中... (仅左侧列表" + n + "期·评窗" + effPeriods + ")";
            if (!_listStickySchemeKind.HasValue)
                return "";
            string name = SchemeArena.GetSchemeName(_listStickySchemeKind.Value);
            return "粘住方案: 「" + name + "」"
                + "10/10×" + _listStickyFullHitCount
                + " ·9+×" + _listStickyHit9PlusCount
                + " ·8+×" + _listStickyHit8PlusCount
                + " (仅左侧列表" + n + "期·评窗" + effPeriods
                + "·连非10/10"
                + _listStickyConsecutiveMiss + "/" + SchemeListStick.ConsecutiveMissToReplace + "换)"
                + (_listStickyPickRunning ? " [评选中...]" : "");
        }

        /// <summary>
        /// Tries to produce the eight codes from the stuck scheme. For DynamicCapture it uses the
        /// local window with the sticky order, then the passed order, then the shared order. For
        /// other kinds it uses the arena prediction with the sticky order in its context. It
        /// succeeds only when exactly eight characters result.
        /// </summary>
        private bool TryGetListStickyEightCodes(
            int position,
            int centerBall,
            int missStreak,
            int[]? schemeOrder,
            int[]? beforeArr,
            int[]? afterArr,
            string? lotteryCode,
            List<DrawRecord>? records,
            out string codes)
        {
            codes = "";
            if (!GetDynamicListSchemeStickEnabled() || !_listStickySchemeKind.HasValue || records == null || records.Count == 0 || centerBall <= 0)
                return false;
            // Swaps in the draw-list history when it applies, keeping the caller's records as a
            // fallback.
            records = GetDynamicSchemeHistoryRecords(records) ?? records;
            var kind = _listStickySchemeKind.Value;
            if (kind == SchemeArena.SchemeKind.DynamicCapture)
            {
                var order = _listStickyDynamicOrder ?? schemeOrder ?? _dynamicSharedSchemeOrder;
                // The order goes through ResolveEffectiveSchemeOrder, so a tier boost on a miss
                // streak also applies to the sticky DynamicCapture path.
                var effective = ResolveEffectiveSchemeOrder(position, missStreak, order, records, lotteryCode, beforeArr, afterArr);
                if (missStreak >= 1)
                {
                    GetDynamicTierBoost();
                    codes = BuildLocalDynamicShowCodes(centerBall, missStreak, effective, beforeArr, afterArr, lotteryCode);
                    return codes.Length == 8;
                }

                codes = BuildLocalDynamicShowCodes(centerBall, missStreak, effective, beforeArr, afterArr, lotteryCode);
                return codes.Length == 8;
            }

            var ctx = BuildArenaContext(_listStickyDynamicOrder);
            var balls = SchemeArena.PredictEightBalls(records, position, centerBall, lotteryCode, kind, ctx, missStreak);
            codes = SchemeArena.FormatEightCodeString(balls);
            return codes.Length == 8;
        }

        /// <summary>
        /// Collects the settings the arena needs into one context: scheme order, before/after
        /// sizes, continue-on-miss and continue-on-hit flags, evaluation periods and position-count
        /// issue counts. It also records each dynamic row's miss streak by position. An override
        /// order replaces the shared order in the context.
        /// </summary>
        private SchemeArena.ArenaContext BuildArenaContext(int[]? schemeOrderOverride = null)
        {
            EnsureDynamicSharedSchemeOrder();
            var counts = CollectPositionQueryIssueCounts();
            // Falls back to the default issue counts when the position query supplies none.
            if (counts == null || counts.Length == 0)
                counts = SchemeArena.DefaultPositionCountIssues;
            var ctx = new SchemeArena.ArenaContext
            {
                DynamicSchemeOrder = CloneDynamicSchemeOrder(schemeOrderOverride ?? _dynamicSharedSchemeOrder),
                BeforeArr = GetDynamicBeforeSettings(),
                AfterArr = GetDynamicAfterSettings(),
                ContinueOnMiss = GetDynamicContinueOnMiss(),
                ContinueOnHit = GetDynamicContinueOnHit(),
                EvalPeriods = GetDynamicSchemeEvalPeriods(),
                PositionCountIssueCounts = counts
            };
            string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
            foreach (var row in EnumerateDynamicFunctionRows())
            {
                int position = ResolveDynamicRowPosition(row, lotteryCode);
                // Rows whose position falls outside MissStreaksByPosition are skipped, so their
                // streaks stay at the array's default values.
                if (position >= 1 && position <= ctx.MissStreaksByPosition.Length)
                    ctx.MissStreaksByPosition[position - 1] = row.DynamicMissStreak;
            }
            return ctx;
        }

        /// <summary>
        /// Ranks all arena schemes over the records and stores the result for later per-position
        /// lookups. With the arena off, null records, or fewer than two records, the stored result
        /// is cleared instead.
        /// </summary>
        private void RunSchemeArenaRank(
            List<DrawRecord> records,
            string? lotteryCode,
            bool logResult = true)
        {
            if (!GetDynamicArenaEnabled() || records == null || records.Count < 2)
            {
                _arenaRankResult = null;
                return;
            }

            var ctx = BuildArenaContext();
            _arenaRankResult = SchemeArena.RankSchemes(
                records,
                lotteryCode,
                ctx,
                GetDynamicSchemeEvalPeriods());
            if (logResult && _arenaRankResult?.Best != null)
            {
                var b = _arenaRankResult.Best;
                AppendDynamicLog(
                    "竞技场全局最佳「" + b.Name + "」分" + b.WeightedScore + "/" + b.MaxScore
                    + " (9方案·按位选优)");
            }
        }

        /// <summary>
        /// Collects the first eight decimal digits found in the text and ignores every other
        /// character. For example, "1-2 3,4567890" gives "12345678", while text with only seven
        /// digits gives an empty string.
        /// </summary>
        private static string ExtractEightDigitCode(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            var sb = new System.Text.StringBuilder(8);
            foreach (var ch in text)
            {
                if (sb.Length >= 8)
                    break;
                if (ch >= '0' && ch <= '9')
                    sb.Append(ch);
            }
            return sb.Length == 8 ? sb.ToString() : "";
        }

        /// <summary>
        /// Prefers the eight codes already shown for the row, first from its stored displayed codes
        /// and then from the hidden-numbers box. Only when neither yields eight digits does it
        /// compute codes through GetArenaOrLocalCodesForPosition.
        /// </summary>
        private string ResolveBetEightCodesForRow(
            StatsRowUi row,
            int position,
            int centerBall,
            int missStreak,
            int[] schemeOrder,
            int[]? beforeArr,
            int[]? afterArr,
            string lotteryCode,
            List<DrawRecord>? records)
        {
            string displayedCodes = ExtractEightDigitCode(row?.DynamicDisplayedEightCodes);
            if (string.IsNullOrEmpty(displayedCodes))
                displayedCodes = ExtractEightDigitCode(row?.HiddenNumbersBox?.Text);
            if (displayedCodes.Length == 8)
                return displayedCodes;
            return GetArenaOrLocalCodesForPosition(
                position, centerBall, missStreak, schemeOrder,
                beforeArr, afterArr, lotteryCode, records);
        }

        /// <summary>
        /// Chooses codes in a fixed order of precedence: the sticky scheme, then the tier-boosted
        /// local window on a miss streak, then the arena's best scheme for this position, then the
        /// plain local window. Each earlier source is used only when it yields exactly eight
        /// characters. The final local result is returned unchecked and may be shorter.
        /// </summary>
        private string GetArenaOrLocalCodesForPosition(
            int position,
            int centerBall,
            int missStreak,
            int[]? schemeOrder,
            int[]? beforeArr,
            int[]? afterArr,
            string? lotteryCode,
            List<DrawRecord>? records)
        {
            if (TryGetListStickyEightCodes(
                position,
                centerBall,
                missStreak,
                schemeOrder,
                beforeArr,
                afterArr,
                lotteryCode,
                records,
                out string stickyCodes))
                return stickyCodes;

            var effective = ResolveEffectiveSchemeOrder(position, missStreak, schemeOrder, records, lotteryCode, beforeArr, afterArr);
            // The boosted local window is tried only when there is history and a positive center;
            // otherwise control passes on to the arena branch.
            if (missStreak >= 1 && GetDynamicTierBoost() && records != null && records.Count > 0 && centerBall > 0)
            {
                string boosted = BuildLocalDynamicShowCodes(centerBall, missStreak, effective, beforeArr, afterArr, lotteryCode);
                if (boosted.Length == 8)
                    return boosted;
            }

            if (GetDynamicArenaEnabled()
                && _arenaRankResult != null
                && records != null
                && records.Count > 0
                && centerBall > 0)
            {
                var kind = SchemeArena.GetPerPositionBest(_arenaRankResult, position);
                var ctx = BuildArenaContext();
                // On a miss streak with tier boost on, the arena context carries the boosted
                // order, so DynamicCapture-style predictions use the same order as the local path.
                if (missStreak >= 1 && GetDynamicTierBoost())
                    ctx = BuildArenaContext(effective);
                var pick = SchemeArena.PredictEightBalls(records, position, centerBall, lotteryCode, kind, ctx, missStreak);
                string arenaCodes = SchemeArena.FormatEightCodeString(pick);
                if (arenaCodes.Length == 8)
                    return arenaCodes;
            }

            return BuildLocalDynamicShowCodes(centerBall, missStreak, effective, beforeArr, afterArr, lotteryCode);
        }

        /// <summary>
        /// Returns the row's scheme order, or the shared one. When the streak is 1 or more, tier
        /// boost is on and history exists, it returns a copy in which the streak's tier (capped at
        /// 2) is replaced by the best scheme for this position over the evaluation periods.
        /// </summary>
        private int[]? ResolveEffectiveSchemeOrder(
            int position,
            int missStreak,
            int[]? schemeOrder,
            List<DrawRecord>? records,
            string? lotteryCode,
            int[]? beforeArr,
            int[]? afterArr)
        {
            var effective = CloneDynamicSchemeOrder(schemeOrder ?? _dynamicSharedSchemeOrder);
            if (missStreak >= 1 && GetDynamicTierBoost() && records != null && records.Count > 0 && position >= 1)
            {
                int tierIdx = Math.Min(2, missStreak);
                int boost = StatsAnalysis.PickBestSchemeForTierBoost(
                    records, position, beforeArr, afterArr,
                    GetDynamicSchemeEvalPeriods(), lotteryCode);
                return StatsAnalysis.BuildTierBoostedSchemeOrder(effective, tierIdx, boost);
            }

            return effective;
        }

        /// <summary>
        /// Returns the display cells for one arena scheme at a position by calling the matching
        /// statistics routine. Records are cut to the scheme's IssueCount when it is positive.
        /// Baseline, PositionCount, RecentTrack and SmartAiFull read the full list regardless. A
        /// null scheme, null records or an unknown kind yields null.
        /// </summary>
        private static string[]? ResolveArenaSchemeDisplay(
            List<DrawRecord> records,
            int position,
            string? lotteryCode,
            SchemeArena.SchemeDef? def,
            SchemeArena.ArenaContext? ctx)
        {
            if (def == null || records == null)
                return null;
            int cnt = def.IssueCount;
            var slice = cnt > 0 ? StatsAnalysis.TakeIssues(records, cnt) : records;
            switch (def.Kind)
            {
                case SchemeArena.SchemeKind.PositionHot:
                    return StatsAnalysis.CalcPositionHotDisplay(slice, position, lotteryCode);
                case SchemeArena.SchemeKind.PositionMissing:
                    return StatsAnalysis.CalcMissingDisplay(slice, position, lotteryCode);
                case SchemeArena.SchemeKind.Baseline:
                    return StatsAnalysis.CalcBaselinePositionDisplay(records, position, lotteryCode);
                case SchemeArena.SchemeKind.Hybrid:
                case SchemeArena.SchemeKind.SmartAiFull:
                    var hybridSrc = def.Kind == SchemeArena.SchemeKind.SmartAiFull ? records : slice;
                    return StatsAnalysis.CalcPositionHybridDisplay(hybridSrc, position, lotteryCode);
                case SchemeArena.SchemeKind.PositionCount:
                    // Uses the context's issue counts when given, otherwise the arena defaults.
                    var pcCounts = ctx != null ? ctx.PositionCountIssueCounts : null;
                    if (pcCounts == null)
                        pcCounts = SchemeArena.DefaultPositionCountIssues;
                    return StatsAnalysis.CalcPositionCountAggregateDisplay(records, pcCounts, position, lotteryCode);
                case SchemeArena.SchemeKind.LinkedStreak:
                    return StatsAnalysis.CalcLinkedStreakTierDisplay(slice, SchemeArena.LinkedStreakLen, lotteryCode);
                case SchemeArena.SchemeKind.RecentTrack:
                    return StatsAnalysis.CalcRecentTrackQueryGridDisplay(records, position, SchemeArena.ShowCount, lotteryCode);
                case SchemeArena.SchemeKind.NumberQuery:
                    // Takes the center ball from the first record at this position, so an empty
                    // list, a missing Numbers list or an out-of-range position yields null.
                    if (records.Count == 0 || records[0]?.Numbers == null
                        || position < 1 || position > records[0].Numbers!.Count)
                        return null;
                    int centerBall = StatsAnalysis.ParseRecordBallNumber(records[0].Numbers![position - 1], lotteryCode);
                    if (centerBall <= 0)
                        return null;
                    return StatsAnalysis.CalcNumberFollowDisplay(slice, centerBall, lotteryCode);
                default:
                    return null;
            }
        }
    }
}
