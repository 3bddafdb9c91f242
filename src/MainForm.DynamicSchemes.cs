/*
 * Fills the dynamic 8-code rows of the position section and builds the text of the dynamic
 * feedback panel. TryApplyArenaCodesToRow picks a center ball for a row's position and takes eight
 * codes from the sticky list scheme when one is set, or else from the arena's best scheme for that
 * position. It then writes them into the row's hidden-number text and, for some scheme kinds, puts
 * the leftover balls in the sorted-numbers box. The checkbox handlers save the setting, recompute
 * what they need, and redraw every function row inside one grid batch update. The shared scheme
 * order, cycle count and hit counts are copied into the rows and shown on the map label and
 * feedback panel. Log lines are kept newest-first in memory and are also appended to a runtime
 * file that is trimmed by age and by size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Automation;
using Microsoft.Win32;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns false and leaves the row untouched when there are no records, no valid position,
        /// no center ball or no 8-character code. Returns true once codes are written. The sticky
        /// scheme is tried first; if it yields no 8-character string, the arena path runs.
        /// </summary>
        bool TryApplyArenaCodesToRow(StatsRowUi row, string lotteryCode, List<DrawRecord> records)
        {
            if (records == null || records.Count == 0)
            {
                return false;
            }
            // Positions are 1-based, so anything below 1 means the row cannot be resolved.
            int pos = ResolveDynamicRowPosition(row, lotteryCode);
            if (pos < 1)
            {
                return false;
            }
            // The center comes from a fallback chain: the latest ball at this position, then the
            // center this row last used, then the ball from record index 0. A value of 0 or less
            // means "not found" at each step.
            int center = GetLatestBallAtPosition(records, pos, lotteryCode);
            if (center <= 0)
            {
                center = row.DynamicLastCenter;
            }
            if (center <= 0)
            {
                center = GetBallAtPosition(records, 0, pos, lotteryCode);
            }
            if (center <= 0)
            {
                return false;
            }
            // Stored so that a later call whose records lack this position can still fall back to
            // this center.
            row.DynamicLastCenter = center;
            int[] before = GetDynamicBeforeSettings();
            int[] after = GetDynamicAfterSettings();
            // The scheme order must have exactly three entries before it is handed to the sticky
            // lookup and the window calculations below.
            EnsureDynamicSchemeOrder(row);
            string stickyCodes;
            // The length check matters because the anchor lookup and the fixed count of "8" both
            // assume exactly eight digits.
            if (TryGetListStickyEightCodes(pos, center, row.DynamicMissStreak, row.DynamicSchemeOrder, before, after, lotteryCode, records, out stickyCodes)
                && stickyCodes.Length == 8)
            {
                // When no sticky kind is set, DynamicCapture is looked up, so neither of the two
                // branches below changes the sorted-numbers box.
                SchemeArena.SchemeDef stickyDef = SchemeArena.FindScheme(_listStickySchemeKind ?? SchemeArena.SchemeKind.DynamicCapture);
                // For RecentTrack, the box shows the unique recent numbers at this position, up to
                // RecentUniqueCount of them, instead of the scheme's leftovers.
                if (stickyDef.Kind == SchemeArena.SchemeKind.RecentTrack && row.SortedNumbersBox != null)
                {
                    List<int> unique = StatsAnalysis.CollectRecentTrackUniqueNumbers(records, pos, SchemeArena.RecentUniqueCount, lotteryCode);
                    row.SortedNumbersBox.Text = string.Concat(unique.Select(FormatFunctionBallDigit));
                }
                else if (stickyDef.Kind != SchemeArena.SchemeKind.DynamicCapture)
                {
                    // The context is built with the sticky order, so the displayed scheme matches
                    // the one that produced the sticky codes.
                    SchemeArena.ArenaContext stickyCtx = BuildArenaContext(_listStickyDynamicOrder);
                    string[] stickyDisplays = ResolveArenaSchemeDisplay(records, pos, lotteryCode, stickyDef, stickyCtx);
                    if (stickyDisplays != null && row.SortedNumbersBox != null)
                    {
                        // At most 10 balls are taken from the display. The first ones match the
                        // predicted eight, so only the balls after them are shown as remaining.
                        List<int> allBalls = SchemeArena.ExtractBallNumbersFromDisplay(stickyDisplays, lotteryCode, 10);
                        List<int> predicted = SchemeArena.PredictEightBalls(records, pos, center, lotteryCode, stickyDef, stickyCtx, row.DynamicMissStreak);
                        List<int> remaining = new List<int>();
                        // Example: if 10 balls are extracted and 8 are predicted, indexes 8 and 9
                        // go to the box. If the prediction is null, pc is 0 and all extracted
                        // balls are shown.
                        int pc = predicted == null ? 0 : predicted.Count;
                        for (int i = pc; i < allBalls.Count; i++)
                        {
                            remaining.Add(allBalls[i]);
                        }
                        row.SortedNumbersBox.Text = string.Concat(remaining.Select(FormatFunctionBallDigit));
                    }
                }

                int stickyBefore;
                int stickyAfter;
                // Order priority for the window: the sticky order, then the row's own order, then
                // the shared order.
                int[] stickyOrder = _listStickyDynamicOrder != null ? _listStickyDynamicOrder : (row.DynamicSchemeOrder ?? _dynamicSharedSchemeOrder);
                StatsAnalysis.GetDynamicNumberWindowByOrder(row.DynamicMissStreak, stickyOrder, before, after, out stickyBefore, out stickyAfter);
                // The before-width of the window tells where the center digit should sit in the
                // 8-code string. That index is passed on as the anchor for display.
                int stickyAnchorIndex = ResolveDynamicCenterDigitIndex(stickyCodes, stickyBefore, center);
                SetHiddenNumbersPlainText(row, stickyCodes, stickyAnchorIndex, false, true);
                // The count box is forced to 8 only when it is read-only, so a count the user can
                // edit is never overwritten.
                if (row.HideCountBox != null && row.HideCountBox.ReadOnly)
                {
                    row.HideCountBox.Text = "8";
                }
                return true;
            }
            // The arena fallback needs the arena switch turned on and a ranking already computed
            // by RunSchemeArenaRank.
            if (!GetDynamicArenaEnabled() || _arenaRankResult == null)
            {
                return false;
            }
            // A null order is passed here, unlike the sticky path, which passes its own stored
            // order.
            SchemeArena.ArenaContext ctx = BuildArenaContext(null);
            // The arena's best scheme for this position drives both the prediction and the
            // display.
            SchemeArena.SchemeDef def = SchemeArena.FindScheme(SchemeArena.GetPerPositionBest(_arenaRankResult, pos));
            List<int> balls = SchemeArena.PredictEightBalls(records, pos, center, lotteryCode, def, ctx, row.DynamicMissStreak);
            if (balls == null || balls.Count == 0)
            {
                return false;
            }
            string code = SchemeArena.FormatEightCodeString(balls);
            if (code.Length != 8)
            {
                return false;
            }
            if (def.Kind == SchemeArena.SchemeKind.RecentTrack && row.SortedNumbersBox != null)
            {
                List<int> unique = StatsAnalysis.CollectRecentTrackUniqueNumbers(records, pos, SchemeArena.RecentUniqueCount, lotteryCode);
                row.SortedNumbersBox.Text = string.Concat(unique.Select(FormatFunctionBallDigit));
            }
            else if (def.Kind != SchemeArena.SchemeKind.DynamicCapture)
            {
                string[] arenaDisplays = ResolveArenaSchemeDisplay(records, pos, lotteryCode, def, ctx);
                if (arenaDisplays != null && row.SortedNumbersBox != null)
                {
                    List<int> allBalls = SchemeArena.ExtractBallNumbersFromDisplay(arenaDisplays, lotteryCode, 10);
                    List<int> remaining = new List<int>();
                    // The first balls.Count extracted balls match the prediction and are skipped.
                    // If the prediction has 8 and the display gives 10, two balls remain.
                    for (int i = balls.Count; i < allBalls.Count; i++)
                    {
                        remaining.Add(allBalls[i]);
                    }
                    row.SortedNumbersBox.Text = string.Concat(remaining.Select(FormatFunctionBallDigit));
                }
            }

            int windowBefore;
            int windowAfter;
            // The window starts from the row's order, or the shared order if the row has none.
            StatsAnalysis.GetDynamicNumberWindowByOrder(row.DynamicMissStreak, row.DynamicSchemeOrder ?? _dynamicSharedSchemeOrder, GetDynamicBeforeSettings(), GetDynamicAfterSettings(), out windowBefore, out windowAfter);
            if (def.Kind == SchemeArena.SchemeKind.DynamicCapture)
            {
                // For DynamicCapture the window is recomputed from the shared order alone, so the
                // row's own order has no effect on the anchor for that kind.
                StatsAnalysis.GetDynamicNumberWindowByOrder(row.DynamicMissStreak, _dynamicSharedSchemeOrder, GetDynamicBeforeSettings(), GetDynamicAfterSettings(), out windowBefore, out windowAfter);
            }
            int anchorIndex = ResolveDynamicCenterDigitIndex(code, windowBefore, center);
            SetHiddenNumbersPlainText(row, code, anchorIndex, false, true);
            if (row.HideCountBox != null && row.HideCountBox.ReadOnly)
            {
                row.HideCountBox.Text = "8";
            }
            return true;
        }

        /// <summary>
        /// Saves the arena switch and re-ranks the arena on the current query records, passing true
        /// as the third argument. It then redraws every dynamic function row, so the rows pick up
        /// or drop arena codes.
        /// </summary>
        private void OnDynamicArenaEnabledChanged(StatsSectionUi section)
        {
            if (section == null || section.DynamicArenaEnabledBox == null || _appSettings == null)
            {
                return;
            }
            _appSettings.DynamicArenaEnabled = section.DynamicArenaEnabledBox.Checked;
            SaveSettings();
            string code = CurrentProfile()?.LotteryCode ?? "";
            List<DrawRecord> records = GetStatsQueryRecords();
            RunSchemeArenaRank(records, code, true);
            BeginStatsGridBatchUpdate();
            try
            {
                foreach (StatsRowUi row in EnumerateDynamicFunctionRows())
                {
                    UpdateStatsRow(row);
                }
            }
            finally
            {
                // Runs in finally so that the batch update is always closed, even if a row update
                // throws.
                EndStatsGridBatchUpdate();
            }
            RefreshDynamicFeedbackPanel();
        }

        /// <summary>
        /// Saves the sticky switch. When it is turned on with no sticky scheme and no pick running,
        /// it tries to pick one now. When it is turned off, it clears the sticky kind, order and
        /// miss count before the panel and rows are redrawn.
        /// </summary>
        private void OnDynamicListSchemeStickChanged(StatsSectionUi section)
        {
            if (section == null || section.DynamicListSchemeStickBox == null || _appSettings == null)
            {
                return;
            }
            _appSettings.DynamicListSchemeStickEnabled = section.DynamicListSchemeStickBox.Checked;
            SaveSettings();
            if (_appSettings.DynamicListSchemeStickEnabled && _listStickySchemeKind == null && !_listStickyPickRunning)
            {
                TryEnsureListStickyOnListUpdate();
            }
            if (!_appSettings.DynamicListSchemeStickEnabled)
            {
                _listStickySchemeKind = null;
                _listStickyDynamicOrder = null;
                _listStickyConsecutiveMiss = 0;
                if (_statsInputsReady) SaveDynamicRuntimeState(); // 启动填充面板时运行态尚未恢复，不写盘
            }
            RefreshDynamicFeedbackPanel();
            BeginStatsGridBatchUpdate();
            try
            {
                foreach (StatsRowUi row in EnumerateDynamicFunctionRows())
                {
                    UpdateStatsRow(row);
                }
            }
            finally
            {
                EndStatsGridBatchUpdate();
            }
        }

        /// <summary>
        /// Replaces the shared order with the default whenever it is missing or does not have
        /// exactly three tier entries.
        /// </summary>
        private void EnsureDynamicSharedSchemeOrder()
        {
            if (_dynamicSharedSchemeOrder == null || _dynamicSharedSchemeOrder.Length != 3)
            {
                _dynamicSharedSchemeOrder = StatsAnalysis.CreateDefaultDynamicSchemeOrder();
            }
        }

        /// <summary>
        /// Keeps the miss streak within the three tiers 0, 1 and 2. For example, -1 becomes 0 and 5
        /// becomes 2.
        /// </summary>
        private static void ClampDynamicMissStreak(StatsRowUi row)
        {
            if (row == null)
            {
                return;
            }
            if (row.DynamicMissStreak < 0)
            {
                row.DynamicMissStreak = 0;
            }
            if (row.DynamicMissStreak > 2)
            {
                row.DynamicMissStreak = 2;
            }
        }

        /// <summary>
        /// Each row gets its own copy of the shared order, so changing one row's array never
        /// changes the shared array or other rows. The cycle count is copied as a value.
        /// </summary>
        private void ApplySharedSchemeStateToAllRows()
        {
            EnsureDynamicSharedSchemeOrder();
            foreach (StatsRowUi row in EnumerateDynamicFunctionRows())
            {
                row.DynamicSchemeOrder = CloneDynamicSchemeOrder(_dynamicSharedSchemeOrder);
                row.DynamicCycleCount = _dynamicSharedCycleCount;
                ClampDynamicMissStreak(row);
            }
        }

        /// <summary>
        /// Always returns an 8-slot array. Shorter input is padded with zeros, longer input is cut
        /// to 8, and null gives all zeros.
        /// </summary>
        private static int[] CloneDynamicHitCounts(int[] hits)
        {
            int[] clone = new int[8];
            if (hits != null)
            {
                int copyCount = Math.Min(hits.Length, 8);
                Array.Copy(hits, clone, copyCount);
            }
            return clone;
        }

        /// <summary>
        /// Returns a fresh three-entry copy. A null or wrongly sized order is replaced by the
        /// default order instead of being copied.
        /// </summary>
        private static int[] CloneDynamicSchemeOrder(int[] order)
        {
            if (order == null || order.Length != 3)
            {
                return StatsAnalysis.CreateDefaultDynamicSchemeOrder();
            }
            return new int[] { order[0], order[1], order[2] };
        }

        /// <summary>
        /// Yields lazily only rows in Function mode that sit on the section's second grid. It
        /// yields nothing when the position section is null.
        /// </summary>
        private IEnumerable<StatsRowUi> EnumerateDynamicFunctionRows()
        {
            if (_positionSection == null)
            {
                yield break;
            }
            foreach (StatsRowUi row in _positionSection.Rows)
            {
                if (row.Mode != StatsRowMode.Function || row.Grid != _positionSection.SecondGrid)
                {
                    continue;
                }
                yield return row;
            }
        }

        /// <summary>
        /// A null row resolves to position 1. Number-mode rows read their position from NumberBox,
        /// passing RowIndex+1, 1 and the lottery's maximum position. Other rows use a visible
        /// position box, and if there is none, the 1-based row index.
        /// </summary>
        private int ResolveDynamicRowPosition(StatsRowUi row, string lotteryCode)
        {
            if (row == null)
            {
                return 1;
            }
            if (row.Mode == StatsRowMode.Number)
            {
                return ReadIssueText(row.NumberBox, row.RowIndex + 1, 1, StatsAnalysis.MaxPosition(lotteryCode));
            }
            if (row.PositionBox != null && row.PositionBox.Visible)
            {
                return ResolvePositionFromDisplayBox(row.PositionBox, row.RowIndex, StatsAnalysis.MaxPosition(lotteryCode));
            }
            return row.RowIndex + 1;
        }

        private static void EnsureDynamicSchemeOrder(StatsRowUi row)
        {
            if (row != null && (row.DynamicSchemeOrder == null || row.DynamicSchemeOrder.Length != 3))
            {
                row.DynamicSchemeOrder = StatsAnalysis.CreateDefaultDynamicSchemeOrder();
            }
        }

        /// <summary>
        /// Picks the before and after widths for the given tier from the scheme order, then tests
        /// whether the ball lies in that window around the center.
        /// </summary>
        private static bool IsInDynamicShowSetForTier(int ball, int centerBall, int missStreak, int[] schemeOrder, int[] beforeArr, int[] afterArr, string lotteryCode)
        {
            int before;
            int after;
            StatsAnalysis.GetDynamicNumberWindowByOrder(missStreak, schemeOrder, beforeArr, afterArr, out before, out after);
            return StatsAnalysis.IsBallInCenteredWindow(ball, centerBall, before, after, true, lotteryCode);
        }

        private int GetDynamicWeightedScoreMax(string lotteryCode)
        {
            return StatsAnalysis.GetDynamicWeightedScoreMax(GetDynamicSchemeEvalPeriods(), lotteryCode);
        }

        /// <summary>
        /// Builds the map label from a head line, an optional arena line, the scheme map, the
        /// number of rows in each tier, and the last hit ratio. It ends by refreshing the feedback
        /// panel.
        /// </summary>
        private void UpdateDynamicSchemeMapLabel(int[] schemeOrder, int[] beforeArr, int[] afterArr, int[] hitCounts, int cycleCount)
        {
            if (_positionSection == null || _positionSection.DynamicSchemeMapLabel == null)
            {
                return;
            }
            string code = CurrentProfile()?.LotteryCode ?? "";
            int maxScore = GetDynamicWeightedScoreMax(code);
            string map = StatsAnalysis.FormatDynamicSchemeMap(schemeOrder, beforeArr, afterArr, hitCounts, maxScore);
            int initCount = 0;
            int miss1Count = 0;
            int miss2Count = 0;
            foreach (StatsRowUi row in EnumerateDynamicFunctionRows())
            {
                // A streak of 0 or below counts as the initial tier, 1 as the first miss, and
                // anything above 1 as the second miss.
                if (row.DynamicMissStreak <= 0)
                {
                    initCount += 1;
                }
                else if (row.DynamicMissStreak == 1)
                {
                    miss1Count += 1;
                }
                else
                {
                    miss2Count += 1;
                }
            }
            int runPeriods = GetDynamicSchemeRunPeriods();
            string runHead;
            // The head line has three cases: a sticky scheme with its consecutive-miss count
            // against the replace threshold; waiting, when no cycle has run and no draw has been
            // processed; otherwise the current period within the run.
            if (GetDynamicListSchemeStickEnabled() && _listStickySchemeKind != null)
            {
                string stuckName = SchemeArena.GetSchemeName(_listStickySchemeKind.Value);
                runHead = "【粘住方案 " + stuckName + " ·连非10/10 " + _listStickyConsecutiveMiss + "/" + SchemeListStick.ConsecutiveMissToReplace + "】";
            }
            else if (cycleCount <= 0 && string.IsNullOrEmpty(_dynamicSharedLastProcessedDraw))
            {
                runHead = "【等待首期开奖评选】";
            }
            else
            {
                // Clamped to 1..runPeriods. For example, with runPeriods 5, a cycleCount of 0
                // shows 1 and a cycleCount of 7 shows 5.
                int display = Math.Max(1, Math.Min(runPeriods, cycleCount));
                runHead = "【本轮方案 第" + display + "/" + runPeriods + "期】";
            }
            string lastHitPart = "";
            // The hit ratio is shown only after at least one tracked result exists, so it never
            // shows "0/0".
            if (_dynamicSharedLastTrackCount > 0)
            {
                lastHitPart = " 上期" + _dynamicSharedLastHitCount + "/" + _dynamicSharedLastTrackCount + "中";
            }
            string arenaPart = "";
            if (GetDynamicArenaEnabled() && _arenaRankResult != null)
            {
                // Only position 1's best scheme is named on the label. The full per-position list
                // is in the feedback panel.
                string bestName = SchemeArena.GetSchemeName(SchemeArena.GetPerPositionBest(_arenaRankResult, 1));
                string bestAny = _arenaRankResult.Best != null ? _arenaRankResult.Best.Name : "-";
                arenaPart = "\r\n【竞技场】全局:" + bestAny + "  第1位:" + bestName;
            }
            _positionSection.DynamicSchemeMapLabel.Text = runHead + arenaPart + "\r\n" + map
                + "\r\n【各位置档位】初" + initCount + " 未1×" + miss1Count + " 未2×" + miss2Count
                + lastHitPart;
            // Passing null keeps the stored AI result and just redraws the panel with it.
            UpdateDynamicAiFeedback(null);
        }

        /// <summary>
        /// Blank or whitespace text is replaced by a waiting placeholder, so the box is never left
        /// empty.
        /// </summary>
        private void SetDynamicAiFeedbackText(string text)
        {
            if (_positionSection != null && _positionSection.DynamicAiFeedbackBox != null)
            {
                _positionSection.DynamicAiFeedbackBox.Text = string.IsNullOrWhiteSpace(text) ? "等待开奖与本地评选..." : text;
            }
        }

        /// <summary>
        /// Maps a miss streak to a tier label. Values of 0 or below give the initial label, and
        /// every value above 1 gives the second-miss label.
        /// </summary>
        private static string FormatDynamicTierName(int missStreak)
        {
            if (missStreak <= 0)
            {
                return "初始";
            }
            if (missStreak == 1)
            {
                return "未中1";
            }
            return "未中2";
        }

        /// <summary>
        /// Writes each of the three tiers as label, arrow and scheme window, joined by slashes. A
        /// score is added only when the scheme index falls inside hitCounts. The "/max" part is
        /// left out when the maximum score is 0. An order with fewer than 3 entries gives "-".
        /// </summary>
        private string FormatDynamicSchemeOrderBrief(int[] order, int[] beforeArr, int[] afterArr, int[] hitCounts, string lotteryCode)
        {
            if (order == null || order.Length < 3)
            {
                return "-";
            }
            int maxScore = GetDynamicWeightedScoreMax(lotteryCode);
            string[] tierLabels = new string[] { "初始", "未中1", "未中2" };
            List<string> parts = new List<string>();
            for (int tier = 0; tier < 3; tier++)
            {
                int schemeIndex = order[tier];
                string item = tierLabels[tier] + "←" + StatsAnalysis.FormatDynamicSchemeWindow(schemeIndex, beforeArr, afterArr);
                if (hitCounts != null && schemeIndex >= 0 && schemeIndex < hitCounts.Length)
                {
                    item += maxScore > 0 ? "(分" + hitCounts[schemeIndex] + "/" + maxScore + ")" : "(分" + hitCounts[schemeIndex] + ")";
                }
                parts.Add(item);
            }
            return string.Join(" / ", parts);
        }

        /// <summary>
        /// Returns false when either array is null, so two null arrays do not count as equal.
        /// </summary>
        private static bool ArraysEqual(int[] a, int[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The live checkbox is read only while the rule panel is visible. Otherwise the saved
        /// setting is used, and it is false when no settings are loaded.
        /// </summary>
        private bool GetDynamicAiControlAll()
        {
            if (_positionSection != null && _positionSection.DynamicAiControlAllBox != null && _positionSection.DynamicRulePanel != null && _positionSection.DynamicRulePanel.Visible)
            {
                return _positionSection.DynamicAiControlAllBox.Checked;
            }
            return _appSettings != null && _appSettings.DynamicAiControlAll;
        }

        /// <summary>
        /// Turns both continue checkboxes on whatever the AI control state is.
        /// </summary>
        private void SyncDynamicAiControlUi(StatsSectionUi section)
        {
            if (section != null)
            {
                if (section.DynamicContinueOnMissBox != null)
                {
                    section.DynamicContinueOnMissBox.Enabled = true;
                }
                if (section.DynamicContinueOnHitBox != null)
                {
                    section.DynamicContinueOnHitBox.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Saves the AI-controls-all switch. When it is turned on with an API key configured and a
        /// dynamic number query selected, it starts an AI scheme rank at once, passing true and
        /// false.
        /// </summary>
        private void OnDynamicAiControlAllChanged(StatsSectionUi section)
        {
            if (section == null || section.DynamicAiControlAllBox == null || _appSettings == null)
            {
                return;
            }
            _appSettings.DynamicAiControlAll = section.DynamicAiControlAllBox.Checked;
            SyncDynamicAiControlUi(section);
            SaveSettings();
            if (_appSettings.DynamicAiControlAll && IsSmartAiApiKeyConfigured() && IsDynamicNumberQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                StartDynamicAiSchemeRank(true, false);
            }
            RefreshDynamicFeedbackPanel();
        }

        /// <summary>
        /// Blank messages are ignored. New lines go to the front, so the panel lists the newest
        /// first. Removing one line from the end after each insert keeps the list at
        /// DynamicLogMaxLines.
        /// </summary>
        private void AppendDynamicLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message.Trim();
            _dynamicLogLines.Insert(0, line);
            if (_dynamicLogLines.Count > DynamicLogMaxLines)
            {
                _dynamicLogLines.RemoveAt(_dynamicLogLines.Count - 1);
            }
            TryAppendDynamicRuntimeFileLog(line);
        }

        /// <summary>
        /// Any exception is swallowed, so a failed file write never stops the in-memory log or the
        /// caller. After each append, the file is trimmed first by age and then by size.
        /// </summary>
        private void TryAppendDynamicRuntimeFileLog(string line)
        {
            try
            {
                string folder = Path.GetDirectoryName(_dynamicRuntimeLogPath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                File.AppendAllText(_dynamicRuntimeLogPath, line + Environment.NewLine, System.Text.Encoding.UTF8);
                DataLogRetention.TrimTextLogByAge(_dynamicRuntimeLogPath, DataLogRetention.RetentionDays);
                TrimDynamicRuntimeLogFileIfNeeded();
            }
            catch
            {
            }
        }

        private void TrimDynamicRuntimeLogFileIfNeeded()
        {
            try
            {
                if (!File.Exists(_dynamicRuntimeLogPath))
                {
                    return;
                }
                FileInfo fi = new FileInfo(_dynamicRuntimeLogPath);
                const int skipTrimMaxBytes = 256000;
                if (fi.Length <= skipTrimMaxBytes)
                {
                    return;
                }
                const int runtimeLogKeepLines = 400;
                string[] all = File.ReadAllLines(_dynamicRuntimeLogPath, System.Text.Encoding.UTF8);
                if (all.Length <= runtimeLogKeepLines)
                {
                    return;
                }
                string[] tail = new string[runtimeLogKeepLines];
                Array.Copy(all, all.Length - runtimeLogKeepLines, tail, 0, runtimeLogKeepLines);
                File.WriteAllLines(_dynamicRuntimeLogPath, tail, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The panel is always built from the stored AI result. Callers that have a new result
        /// store it first through UpdateDynamicAiFeedback.
        /// </summary>
        private void RefreshDynamicFeedbackPanel()
        {
            SetDynamicAiFeedbackText(BuildDynamicFeedbackPanelText(_dynamicLastAiRankResult));
            RefreshDynamicReviewPanel();
        }

        /// <summary>
        /// Sections are written in a fixed order: AI feedback, data comparison, arena, evaluation
        /// status with cycle info, then the log. A null argument falls back to the last stored AI
        /// result.
        /// </summary>
        private string BuildDynamicFeedbackPanelText(SmartAiDynamicRankResult rankResult)
        {
            SmartAiDynamicRankResult result = rankResult ?? _dynamicLastAiRankResult;
            StringBuilder sb = new StringBuilder();
            int[] before = GetDynamicBeforeSettings();
            int[] after = GetDynamicAfterSettings();
            string code = CurrentProfile()?.LotteryCode ?? "";
            int maxPos = Math.Max(1, StatsAnalysis.MaxPosition(code));
            int periods = GetDynamicSchemeEvalPeriods();
            int maxScore = GetDynamicWeightedScoreMax(code);
            bool hasAiPanel = false;
            if (result != null && result.UsedAi)
            {
                // Feedback is preferred over the summary. The error text is used only when the
                // result says AI was used and neither field has text.
                string ai = !string.IsNullOrWhiteSpace(result.Feedback) ? result.Feedback : result.Summary;
                if (!string.IsNullOrWhiteSpace(ai))
                {
                    sb.AppendLine("【AI反馈】");
                    sb.AppendLine(ai.Trim());
                    sb.AppendLine();
                    hasAiPanel = true;
                }
            }
            if (!hasAiPanel && result != null && !string.IsNullOrWhiteSpace(result.Error) && result.UsedAi)
            {
                sb.AppendLine("【AI反馈】");
                sb.AppendLine(result.Error.Trim());
                sb.AppendLine();
                hasAiPanel = true;
            }
            if (!hasAiPanel)
            {
                sb.AppendLine("【AI反馈】");
                // With no AI text, a hint is chosen by, in turn, whether a key is configured,
                // whether AI controls all positions, and whether the arena is on.
                sb.AppendLine(!IsSmartAiApiKeyConfigured()
                    ? "未配置密钥，仅本地/竞技场8码"
                    : (!GetDynamicAiControlAll()
                        ? "可手动点「AI微调8码」"
                        : (GetDynamicArenaEnabled()
                            ? "AI综合竞技场Top3(蓝=AI码)；绿=按位最佳8码；9方案统一回测"
                            : "AI每期微调8码(蓝)；映射本地递进链评选")));
                sb.AppendLine();
            }
            sb.AppendLine("【数据对比】");
            // Local hit counts come from the result, then from the last local counts, then from
            // the shared counts. The order falls back only to the last local order.
            int[] localHits = result != null ? result.LocalHitCounts : null;
            if (localHits == null)
            {
                localHits = _dynamicLastLocalHitCounts ?? _dynamicSharedHitCounts;
            }
            int[] localOrder = result != null ? result.LocalSchemeOrder : null;
            if (localOrder == null)
            {
                localOrder = _dynamicLastLocalSchemeOrder;
            }
            // Only the first eight scheme scores are listed, and only when at least eight are
            // present.
            if (localHits != null && localHits.Length >= 8)
            {
                sb.AppendLine("本地回测:");
                for (int i = 0; i < 8; i++)
                {
                    sb.AppendLine("  " + StatsAnalysis.FormatDynamicSchemeWindow(i, before, after) + ": " + localHits[i] + "/" + maxScore);
                }
            }
            if (localOrder != null && localOrder.Length >= 3)
            {
                sb.AppendLine("当前映射(本地): " + FormatDynamicSchemeOrderBrief(localOrder, before, after, localHits, code));
            }
            int[] runOrder = _dynamicSharedSchemeOrder;
            if (runOrder != null && runOrder.Length >= 3)
            {
                // The execution mapping is printed only when there is no local order or when it
                // differs from it, so the same mapping is never printed twice.
                if (localOrder == null || !ArraysEqual(runOrder, localOrder))
                {
                    sb.AppendLine("执行映射: " + FormatDynamicSchemeOrderBrief(runOrder, before, after, _dynamicSharedHitCounts, code));
                }
            }
            if (_dynamicSharedLastTrackCount > 0)
            {
                sb.AppendLine("本周期实战: " + _dynamicSharedLastHitCount + "/" + _dynamicSharedLastTrackCount + "中");
            }
            sb.AppendLine("规则[手动]: 递进" + (GetDynamicContinueOnMiss() ? "开" : "关") + " / 回归" + (GetDynamicContinueOnHit() ? "开" : "关") + " / 顶档绕回" + (GetDynamicResetOnTopTierMiss() ? "开" : "关") + " / 第2轮加强" + (GetDynamicTierBoost() ? "开" : "关"));
            string stickyLine = FormatListStickyBrief();
            if (!string.IsNullOrEmpty(stickyLine))
            {
                sb.AppendLine(stickyLine);
            }
            sb.AppendLine();
            // The arena section appears only when the arena is on and the ranking has entries.
            // Null entries are skipped.
            if (GetDynamicArenaEnabled() && _arenaRankResult != null && _arenaRankResult.All != null && _arenaRankResult.All.Length > 0)
            {
                sb.AppendLine("【方案竞技场·9种页签】近" + periods + "期全位置加权分:");
                foreach (SchemeArena.RankEntry e in _arenaRankResult.All)
                {
                    if (e == null)
                    {
                        continue;
                    }
                    // Entries whose kind equals the global best are starred.
                    string star = _arenaRankResult.Best != null && e.Kind == _arenaRankResult.Best.Kind ? "★全局" : "  ";
                    sb.AppendLine(star + " " + e.Name + ": " + e.WeightedScore + "/" + e.MaxScore);
                }
                if (_arenaRankResult.PerPositionBest != null && _arenaRankResult.PerPositionBest.Length > 0)
                {
                    sb.Append("按位最佳: ");
                    for (int p = 0; p < _arenaRankResult.PerPositionBest.Length; p++)
                    {
                        if (p > 0)
                        {
                            sb.Append(' ');
                        }
                        // Positions are printed 1-based as P1, P2 and so on, each with its best
                        // scheme name.
                        sb.Append("P").Append(p + 1).Append('=').Append(SchemeArena.GetSchemeName(_arenaRankResult.PerPositionBest[p]));
                    }
                    sb.AppendLine();
                }
                sb.AppendLine();
            }
            sb.AppendLine("【评选状态】");
            // The weighted backtest list needs at least eight shared hit counts, and it prints
            // scores against the maximum for all positions.
            if (_dynamicSharedHitCounts != null && _dynamicSharedHitCounts.Length >= 8)
            {
                sb.AppendLine("近" + periods + "期加权回测(全" + maxPos + "位最高" + maxScore + "分):");
                for (int i = 0; i < 8; i++)
                {
                    sb.AppendLine("  " + StatsAnalysis.FormatDynamicSchemeWindow(i, before, after) + ": " + _dynamicSharedHitCounts[i] + "/" + maxScore);
                }
            }
            if (_dynamicSharedSchemeOrder != null && _dynamicSharedSchemeOrder.Length >= 3)
            {
                string[] tierNames = new string[] { "初始", "未中1", "未中2" };
                for (int t = 0; t < 3; t++)
                {
                    int idx = _dynamicSharedSchemeOrder[t];
                    string tierLine = tierNames[t] + "←" + StatsAnalysis.FormatDynamicSchemeWindow(idx, before, after);
                    if (_dynamicSharedHitCounts != null && idx >= 0 && idx < _dynamicSharedHitCounts.Length)
                    {
                        tierLine += maxScore > 0 ? "(分" + _dynamicSharedHitCounts[idx] + "/" + maxScore + ")" : "(分" + _dynamicSharedHitCounts[idx] + ")";
                    }
                    sb.AppendLine(tierLine);
                }
            }
            // Shows the run length and how many periods remain before the schemes are evaluated
            // again.
            int cycleLeft = GetDynamicSchemeCycleLeft(_dynamicSharedCycleCount);
            sb.AppendLine(GetDynamicSchemeRunPeriods() + "期循环，剩" + cycleLeft + "期重新评选");
            // The count of AI codes in effect comes from the result's position codes if it has
            // any. Otherwise it comes from the in-memory AI codes, and only while AI controls all
            // positions.
            if (result != null && result.PositionCodes != null && result.PositionCodes.Count > 0)
            {
                sb.AppendLine("AI8码生效 " + result.PositionCodes.Count + "个位置" + (string.IsNullOrEmpty(_dynamicAiCodesDrawKey) ? "" : " 期" + _dynamicAiCodesDrawKey));
            }
            else if (GetDynamicAiControlAll() && _dynamicAiPositionCodes.Count > 0)
            {
                sb.AppendLine("AI8码生效 " + _dynamicAiPositionCodes.Count + "个位置" + (string.IsNullOrEmpty(_dynamicAiCodesDrawKey) ? "" : " 期" + _dynamicAiCodesDrawKey));
            }
            sb.AppendLine();
            sb.AppendLine("【动态日志】");
            if (_dynamicLogLines.Count == 0)
            {
                sb.AppendLine("暂无记录");
            }
            else
            {
                for (int i = 0; i < _dynamicLogLines.Count; i++)
                {
                    sb.AppendLine(_dynamicLogLines[i]);
                }
            }
            // TrimEnd removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Produces the same text as the panel builder, with the same fallback to the stored result
        /// when the argument is null.
        /// </summary>
        private string BuildDynamicAiFeedbackText(SmartAiDynamicRankResult rankResult)
        {
            return BuildDynamicFeedbackPanelText(rankResult);
        }

        /// <summary>
        /// A non-null result replaces the stored one before the redraw. A null result only redraws
        /// with what is already stored.
        /// </summary>
        private void UpdateDynamicAiFeedback(SmartAiDynamicRankResult rankResult)
        {
            if (rankResult != null)
            {
                _dynamicLastAiRankResult = rankResult;
            }
            RefreshDynamicFeedbackPanel();
        }
    }
}
