/*
 * Fills the smart-number rows of the position statistics grid and decides which query-row controls
 * and panels are visible. Deduction tab counts are fetched on a thread-pool thread and applied on
 * the UI thread, with a generation counter discarding stale fetches. For each row, the balls come
 * from the cached AI results in dynamic-capture-only mode, from local scheme prediction when plan
 * A is off, or from the server prediction otherwise. They are then cut to the configured code
 * count around the center ball and written to ten grid cells and the row's text boxes. Plan B
 * keeps its last shown codes in a persisted snapshot, and a debounce timer merges bursts of AI
 * refresh requests into one row refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

using System.Threading;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Does nothing unless the function combo is on a smart-number query; otherwise starts an
        /// asynchronous fetch of the round-miss counts per deduction tab.
        /// </summary>
        private void RefreshSmartNumberDeductionTabStats(StatsSectionUi section)
        {
            if (section == null || section.FunctionQueryCombo == null
                || !IsSmartNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
            {
                return;
            }

            // Each call bumps the generation, so when fetches overlap only the most recent one may
            // write its counts; older results are dropped on both the worker and the UI thread.
            int fetchGen = ++_smartNumberDeductionStatsFetchGen;
            // The settings are captured before queueing, so the worker uses the values current at
            // call time even if _appSettings is replaced meanwhile.
            AppSettings settings = _appSettings;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                int[] counts;
                // A failed fetch still produces a zero-filled array of
                // SmartNumberDeductionTabCount entries, so the tab style and rows are refreshed
                // instead of keeping old counts.
                if (!DeductionSchemesClient.TryFetchRoundMiss3Counts(settings, out counts))
                {
                    counts = new int[SmartNumberDeductionTabCount];
                }

                // An early generation check skips marshalling to the UI thread when a newer fetch
                // has already started.
                if (fetchGen != _smartNumberDeductionStatsFetchGen)
                {
                    return;
                }

                // BeginInvoke throws when the form has no window handle, for example once it is
                // closed; the empty catch drops the result in that case.
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // Checked again on the UI thread because another refresh may have started
                        // between the worker check and this delegate running.
                        if (fetchGen != _smartNumberDeductionStatsFetchGen)
                        {
                            return;
                        }

                        // The counts are stored before the style, issue box and auto scheme are
                        // updated, because those steps run after the new counts are in place.
                        _smartNumberRoundMiss3Counts = counts;
                        SyncSmartNumberDeductionTabStyle(section);
                        RefreshSmartNumberIssueBox(section);
                        MaybeApplySmartNumberAutoScheme(section);
                        // Rows are redrawn here only when ShouldRefreshSmartNumberAutoScheme
                        // returns false.
                        if (!ShouldRefreshSmartNumberAutoScheme())
                        {
                            RefreshSmartNumberRows(section);
                        }
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Builds the normal arena context but sets every per-position miss streak to zero, so
        /// scheme prediction for smart numbers sees no miss history.
        /// </summary>
        private SchemeArena.ArenaContext BuildSmartNumberArenaContext()
        {
            SchemeArena.ArenaContext context = BuildArenaContext(null);
            for (int i = 0; i < context.MissStreaksByPosition.Length; i++)
            {
                context.MissStreaksByPosition[i] = 0;
            }

            return context;
        }

        /// <summary>
        /// Predicts the candidate balls for one position around centerBall. Missing records, a
        /// position below 1 or a non-positive center give an empty list.
        /// </summary>
        private List<int> PredictSmartNumberEightBalls(
            List<DrawRecord> records,
            int position,
            int centerBall,
            string lotteryCode,
            int tabIndex)
        {
            if (records == null || records.Count == 0 || position < 1 || centerBall <= 0)
            {
                return new List<int>();
            }

            // Pool tabs are numbered from 10, so tab index 12 reads pool window 2 from the dynamic
            // before/after settings.
            if (IsSmartNumberPoolTabIndex(tabIndex))
            {
                int poolTabIndex = tabIndex - 10;
                int[] before = GetDynamicBeforeSettings();
                int[] after = GetDynamicAfterSettings();
                int poolBefore;
                int poolAfter;
                StatsAnalysis.GetDynamicSchemeWindow(
                    poolTabIndex, before, after, out poolBefore, out poolAfter);

                // Non-positive entries in the dynamic sequence are dropped, and only the balls
                // that remain are windowed.
                int[] sequence = StatsAnalysis.CalcNumberDynamicSequence(
                    centerBall, poolBefore, poolAfter, true, lotteryCode);
                List<int> poolBalls = new List<int>();
                for (int i = 0; i < sequence.Length; i++)
                {
                    if (sequence[i] > 0)
                    {
                        poolBalls.Add(sequence[i]);
                    }
                }

                // The window keeps the last before+1+after balls. Example: before 3, after 4 gives
                // need 8; with 10 positive balls skip is 2 and indices 2..9 are returned; with 6
                // balls skip is 0 and all 6 are returned.
                int need = poolBefore + 1 + poolAfter;
                int skip = Math.Max(0, poolBalls.Count - need);
                return poolBalls.GetRange(skip, Math.Min(need, poolBalls.Count - skip));
            }

            // Other tab indexes map to a scheme name, and the first scheme in
            // SchemeArena.AllSchemes with exactly that name is used.
            string schemeName = SmartNumberDeductionTabKeys[tabIndex];
            SchemeArena.SchemeDef scheme = null;
            foreach (SchemeArena.SchemeDef candidate in SchemeArena.AllSchemes)
            {
                if (candidate.Name == schemeName)
                {
                    scheme = candidate;
                    break;
                }
            }

            // An unknown scheme name yields an empty list, which callers treat as "no prediction".
            if (scheme == null)
            {
                return new List<int>();
            }

            SchemeArena.ArenaContext ctx = BuildSmartNumberArenaContext();
            return SchemeArena.PredictEightBalls(
                records, position, centerBall, lotteryCode, scheme, ctx, 0);
        }

        /// <summary>
        /// Sets up panels, timers and row controls for smart-number mode, or hides the smart-number
        /// panels when another query is selected.
        /// </summary>
        private void ApplySmartNumberQueryRowControls(StatsSectionUi section)
        {
            if (section == null)
            {
                return;
            }

            // Outside smart-number queries both panels are hidden and, for the position section
            // only, the deduction stats timer is stopped; the method returns before any row is
            // touched.
            if (section.FunctionQueryCombo == null
                || !IsSmartNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
            {
                if (section.SmartNumberSchemePanel != null)
                {
                    section.SmartNumberSchemePanel.Visible = false;
                }

                if (section.SmartNumberPlanPanel != null)
                {
                    section.SmartNumberPlanPanel.Visible = false;
                }

                if (section == _positionSection)
                {
                    UpdateSmartNumberDeductionStatsTimer(false);
                }

                return;
            }

            if (section.SmartNumberSchemePanel != null)
            {
                if (IsDynamicCaptureOnlyUi())
                {
                    // 动态抓码模式隐藏方案页签与规则面板
                    section.SmartNumberSchemePanel.Visible = false;
                    if (section.SmartNumberPlanPanel != null)
                    {
                        section.SmartNumberPlanPanel.Visible = false;
                    }
                }
                else
                {
                    // In normal mode, showing the scheme panel also starts a stats fetch and syncs
                    // the issue box and rule plan buttons.
                    section.SmartNumberSchemePanel.Visible = true;
                    RefreshSmartNumberDeductionTabStats(section);
                    RefreshSmartNumberIssueBox(section);
                    SyncSmartNumberRulePlanButtons(section);
                }
            }

            // The plan panel is placed 28 pixels below the scheme panel's top, or keeps its own Y
            // when there is no scheme panel, and is brought to the front so it is not covered.
            if (section.SmartNumberPlanPanel != null && !IsDynamicCaptureOnlyUi())
            {
                section.SmartNumberPlanPanel.Visible = true;
                section.SmartNumberPlanPanel.Location = new Point(
                    GetSmartNumberPlanPanelX(),
                    section.SmartNumberSchemePanel == null
                        ? section.SmartNumberPlanPanel.Location.Y
                        : section.SmartNumberSchemePanel.Location.Y + 28);
                section.SmartNumberPlanPanel.BringToFront();
            }

            // Dynamic-capture-only mode still updates the issue box and plan buttons and pushes
            // the current per-position results, although its panels stay hidden.
            if (IsDynamicCaptureOnlyUi())
            {
                RefreshSmartNumberIssueBox(section);
                SyncSmartNumberRulePlanButtons(section);
                SyncAiCaptureOnlyPositionResults(section);
            }

            // The smart monitor panel is hidden, moved far off screen and sent to the back, so it
            // neither shows nor overlaps the smart-number panels.
            if (section.SmartMonitorSchemePanel != null)
            {
                section.SmartMonitorSchemePanel.Visible = false;
                section.SmartMonitorSchemePanel.Location = new Point(-4000, -4000);
                section.SmartMonitorSchemePanel.SendToBack();
            }

            // Only the position section drives the deduction stats timer.
            if (section == _positionSection)
            {
                UpdateSmartNumberDeductionStatsTimer(true);
            }

            // Every function-mode row shows the label "位置", a read-only position derived from
            // RowIndex+1, a hidden and cleared mid box, and a read-only code count taken from the
            // current setting.
            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode == StatsRowMode.Function)
                {
                    if (row.PrefixLabel != null)
                    {
                        row.PrefixLabel.Text = "位置";
                        row.PrefixLabel.Visible = true;
                        row.PrefixLabel.ForeColor = Color.FromArgb(30, 40, 55);
                    }

                    if (row.PositionBox != null)
                    {
                        string posText = FormatPositionDisplayNumber(row.RowIndex + 1);
                        // The position text is assigned only when it differs, so an unchanged
                        // value is not rewritten on every refresh.
                        if (row.PositionBox.Text != posText)
                        {
                            row.PositionBox.Text = posText;
                        }

                        row.PositionBox.Visible = true;
                        row.PositionBox.ReadOnly = true;
                    }

                    if (row.MidBox != null)
                    {
                        row.MidBox.Visible = false;
                        row.MidBox.Text = "";
                    }

                    if (row.SortedNumbersLabel != null)
                    {
                        row.SortedNumbersLabel.Visible = true;
                        row.SortedNumbersLabel.ForeColor = Color.FromArgb(30, 40, 55);
                    }

                    if (row.HideCountLabel != null)
                    {
                        row.HideCountLabel.Visible = true;
                        row.HideCountLabel.ForeColor = Color.FromArgb(30, 40, 55);
                    }

                    if (row.HideCountBox != null)
                    {
                        row.HideCountBox.Text = GetSmartNumberCodeCount().ToString();
                        row.HideCountBox.ReadOnly = true;
                    }

                    if (row.SortedNumbersBox != null)
                    {
                        row.SortedNumbersBox.Visible = true;
                    }

                    if (row.HiddenNumbersBox != null)
                    {
                        row.HiddenNumbersBox.Visible = true;
                    }

                    ApplyStandardQueryRowControlLayout(row);
                    HideStatsRowPasteControl(row);
                }
            }

            // Number-mode rows of the number query section lose their control panel and paste
            // control while smart-number mode is active.
            if (_numberQuerySection != null)
            {
                foreach (StatsRowUi row in _numberQuerySection.Rows)
                {
                    if (row.Mode == StatsRowMode.Number)
                    {
                        if (row.ControlPanel != null)
                        {
                            row.ControlPanel.Visible = false;
                        }

                        HideStatsRowPasteControl(row);
                    }
                }
            }
        }

        /// <summary>
        /// Fills one grid row with the balls for its position. If no source yields balls, the ten
        /// cells show "--" and the text boxes are emptied.
        /// </summary>
        private void UpdateSmartNumberStatsRow(
            StatsRowUi row,
            DataGridView grid,
            List<DrawRecord> records,
            string lotteryCode)
        {
            if (row == null || grid == null)
            {
                return;
            }

            // The row index must be inside the grid, because cells are addressed directly by
            // RowIndex below.
            if (row.RowIndex < 0 || row.RowIndex >= grid.Rows.Count)
            {
                return;
            }

            int codeCount = GetSmartNumberCodeCount();
            if (row.HideCountBox != null)
            {
                row.HideCountBox.Text = codeCount.ToString();
            }

            // In dynamic-capture-only mode, rows stay blank until a capture prediction is running,
            // so earlier query results are never shown.
            if (IsDynamicCaptureOnlyUi() && !_aiCaptureOnlyPredictRunning)
            {
                // 动态抓码模式：未点击抓码预测时保持空牌，不沿用旧查询结果
                ClearSmartNumberStatsRowDisplay(row, grid);
                return;
            }
            int position = ResolvePositionFromDisplayBox(
                row.PositionBox, row.RowIndex, StatsAnalysis.MaxPosition(lotteryCode));
            // With no records or an out-of-range position, the row can still be filled from the AI
            // cache in dynamic mode or from plan B's persisted codes.
            if (records == null || records.Count == 0 || position < 1
                || position > StatsAnalysis.MaxPosition(lotteryCode))
            {
                List<int> fallbackPos = null;
                List<int> aiPos;
                if (IsDynamicCaptureOnlyUi()
                    && position >= 1 && position <= 10
                    && TryGetAiCaptureOnlyPredictBalls(position, out aiPos)
                    && aiPos != null && aiPos.Count > 0)
                {
                    fallbackPos = aiPos;
                }
                else if (!IsDynamicCaptureOnlyUi() && position >= 1 && position <= 10 && GetSmartNumberRulePlan() == 1)
                {
                    SmartNumberPlanBSnapshot snap = _smartNumberPlanBState;
                    if (snap == null || string.IsNullOrEmpty(_smartNumberPlanBLotteryCode))
                    {
                        LoadSmartNumberPlanBState(lotteryCode);
                        snap = _smartNumberPlanBState;
                    }

                    if (snap != null && snap.LastCodes != null && position <= snap.LastCodes.Length)
                    {
                        fallbackPos = ParseSmartNumberCodeDigits(snap.LastCodes[position - 1]);
                    }
                }

                if (fallbackPos != null && fallbackPos.Count > 0)
                {
                    int fallbackCodeCount = GetSmartNumberCodeCount();
                    // Fallback balls have no known center (index -1, ball 0), so the first
                    // codeCount balls are shown.
                    List<int> fallbackDisplay = SelectSmartNumberDisplayBalls(
                        fallbackPos, fallbackCodeCount, -1, 0);
                    // Each row always has exactly ten ball cells; cells past the list end, or
                    // holding a non-positive ball, show "--".
                    for (int i = 0; i < 10; i++)
                    {
                        grid.Rows[row.RowIndex].Cells[i].Value =
                            i < fallbackDisplay.Count && fallbackDisplay[i] > 0
                                ? FormatFunctionBallDigit(fallbackDisplay[i])
                                : "--";
                    }

                    grid.InvalidateRow(row.RowIndex);
                    UpdateSmartNumberSortedNumbersBox(row, fallbackDisplay, 0, -1);
                    return;
                }

                ClearSmartNumberStatsRowDisplay(row, grid);
                return;
            }

            // The center is the latest drawn ball at this position; the tab index selects the
            // server prediction under plan A.
            int centerBall = GetLatestBallAtPosition(records, position, lotteryCode);
            int tabIndex = GetSmartNumberDeductionTabIndex();

            List<int> displayBalls = null;
            int center = centerBall;
            int centerIndex = -1;
            bool planA = IsSmartNumberPlanA();
            bool planB = GetSmartNumberRulePlan() == 1;

            List<int> aiBallsOnly;
            // Three sources in priority order: AI cache in dynamic mode, local prediction when
            // plan A is off, server prediction otherwise. In dynamic mode without AI balls the
            // last branch is entered but skipped, which leaves the row cleared.
            if (IsDynamicCaptureOnlyUi()
                && TryGetAiCaptureOnlyPredictBalls(position, out aiBallsOnly)
                && aiBallsOnly != null && aiBallsOnly.Count > 0)
            {
                displayBalls = aiBallsOnly;
                centerIndex = -1;
                center = 0;
            }
            else if (!IsDynamicCaptureOnlyUi() && !planA)
            {
                // Ensuring the plan B state here loads or rebuilds the snapshot before the
                // effective scheme for this position is read.
                SmartNumberPlanBSnapshot planBState = EnsureSmartNumberPlanBState(records, lotteryCode);
                int predictScheme = GetSmartNumberPlanBEffectiveScheme(position);
                displayBalls = PredictSmartNumberEightBalls(
                    records, position, centerBall, lotteryCode, predictScheme);
                // centerIndex is -1 when the latest ball is not among the predicted balls; later
                // windowing then falls back to the list start.
                centerIndex = displayBalls == null ? -1 : displayBalls.IndexOf(centerBall);

                if (planB && planBState != null)
                {
                    SyncSmartNumberRulePlanButtons(_positionSection);
                }

                // An empty local prediction falls back to the codes last saved for this position
                // in the plan B snapshot.
                if (displayBalls == null || displayBalls.Count == 0)
                {
                    if (planBState != null && planBState.LastCodes != null
                        && position >= 1 && position <= planBState.LastCodes.Length)
                    {
                        displayBalls = ParseSmartNumberCodeDigits(planBState.LastCodes[position - 1]);
                        centerIndex = displayBalls.IndexOf(centerBall);
                    }
                }
            }
            else
            {
                if (!IsDynamicCaptureOnlyUi() && centerBall > 0
                    && EnsureSmartNumberServerPrediction(tabIndex)
                    && _smartNumberServerPrediction != null)
                {
                    SmartNumberServerPositionPrediction serverPos;
                    // The server's center ball replaces the local one only when it is positive,
                    // while its center index is taken as given and checked again after windowing.
                    if (_smartNumberServerPrediction.TryGetPosition(position, out serverPos))
                    {
                        displayBalls = serverPos.Balls;
                        if (serverPos.CenterBall > 0)
                        {
                            center = serverPos.CenterBall;
                        }

                        centerIndex = serverPos.CenterCodeIndex;
                    }
                }
            }

            if (displayBalls == null || displayBalls.Count == 0)
            {
                ClearSmartNumberStatsRowDisplay(row, grid);
                return;
            }

            // The code count is read again because it is used to cut the list just below.
            codeCount = GetSmartNumberCodeCount();
            if (row.HideCountBox != null)
            {
                row.HideCountBox.Text = codeCount.ToString();
            }

            // Lists longer than the code count are cut to a window. Outside dynamic mode the
            // window is centered, and the center index is then looked up again by value because
            // the positions shift.
            if (displayBalls.Count > codeCount)
            {
                if (IsDynamicCaptureOnlyUi())
                {
                    displayBalls = SelectSmartNumberDisplayBalls(displayBalls, codeCount, -1, 0);
                    centerIndex = -1;
                }
                else
                {
                    displayBalls = SelectSmartNumberDisplayBalls(
                        displayBalls, codeCount, centerIndex, center);
                    centerIndex = ResolveSmartNumberCenterIndex(
                        displayBalls, center, -1);
                }
            }

            // Under plan B the digits actually displayed are saved back into the snapshot, in the
            // digit form ParseSmartNumberCodeDigits reads back, so later fallbacks reuse them.
            if (!IsDynamicCaptureOnlyUi() && planB && _smartNumberPlanBState != null
                && position >= 1 && position <= _smartNumberPlanBState.LastCodes.Length)
            {
                _smartNumberPlanBState.LastCodes[position - 1] =
                    string.Concat(displayBalls.Select(FormatFunctionBallDigit));
                SaveSmartNumberPlanBState();
            }

            // A center index past the shown list is reset to -1 so it does not point outside the
            // displayed balls.
            if (centerIndex >= displayBalls.Count)
            {
                centerIndex = -1;
            }

            for (int i = 0; i < 10; i++)
            {
                grid.Rows[row.RowIndex].Cells[i].Value =
                    i < displayBalls.Count && displayBalls[i] > 0
                        ? FormatFunctionBallDigit(displayBalls[i])
                        : "--";
            }

            grid.InvalidateRow(row.RowIndex);
            if (row.PrefixLabel != null)
            {
                row.PrefixLabel.Text = "位置";
            }

            // The center and its index are passed on so the hidden-numbers box can mark the center
            // code.
            UpdateSmartNumberSortedNumbersBox(row, displayBalls, center, centerIndex);
        }

        /// <summary>
        /// Static reset of one row: ten "--" cells and empty sorted and hidden boxes. An invalid
        /// row index or a null grid or row does nothing.
        /// </summary>
        private static void ClearSmartNumberStatsRowDisplay(StatsRowUi row, DataGridView grid)
        {
            if (row == null || grid == null || row.RowIndex < 0 || row.RowIndex >= grid.Rows.Count)
            {
                return;
            }

            for (int i = 0; i < 10; i++)
            {
                grid.Rows[row.RowIndex].Cells[i].Value = "--";
            }

            grid.InvalidateRow(row.RowIndex);
            if (row.SortedNumbersBox != null)
            {
                row.SortedNumbersBox.Text = "";
            }

            if (row.HiddenNumbersBox != null)
            {
                row.HiddenNumbersBox.Text = "";
            }
        }

        /// <summary>
        /// Writes the codes string for a row's balls into the hidden-numbers box; the sorted box is
        /// cleared first and refilled only in dynamic mode.
        /// </summary>
        private void UpdateSmartNumberSortedNumbersBox(
            StatsRowUi row,
            List<int> balls,
            int centerBall,
            int explicitCenterIndex = -1)
        {
            if (row == null)
            {
                return;
            }

            if (row.SortedNumbersBox != null)
            {
                row.SortedNumbersBox.Text = "";
            }

            if (row.HiddenNumbersBox == null)
            {
                return;
            }

            if (balls == null || balls.Count == 0)
            {
                SetHiddenNumbersPlainText(row, "", -1, false, false);
                return;
            }

            int codeCount = GetSmartNumberCodeCount();
            // The balls are cut to the code count again here, so callers may pass an uncut list;
            // dynamic mode ignores any center.
            List<int> displayBalls = IsDynamicCaptureOnlyUi()
                ? SelectSmartNumberDisplayBalls(balls, codeCount, -1, 0)
                : SelectSmartNumberDisplayBalls(balls, codeCount, explicitCenterIndex, centerBall);
            string codes = string.Concat(displayBalls.Select(FormatFunctionBallDigit));
            int centerIndex = IsDynamicCaptureOnlyUi()
                ? -1
                : ResolveSmartNumberCenterIndex(displayBalls, centerBall, explicitCenterIndex);

            // 动态抓码模式同时填充「已排序」列
            if (IsDynamicCaptureOnlyUi() && row.SortedNumbersBox != null)
            {
                row.SortedNumbersBox.Text = codes;
            }

            SetHiddenNumbersPlainText(row, codes, centerIndex, false, false);
            // In dynamic mode every box update also pushes the section's per-position results.
            if (IsDynamicCaptureOnlyUi() && row.Section != null)
            {
                SyncAiCaptureOnlyPositionResults(row.Section);
            }
        }

        /// <summary>
        /// Reads every digit character in order and ignores everything else; '0' stands for ball
        /// 10. Example: "3 0 7" gives [3, 10, 7]. Null or blank input gives an empty list.
        /// </summary>
        private static List<int> ParseSmartNumberCodeDigits(string codes)
        {
            List<int> result = new List<int>();
            if (string.IsNullOrWhiteSpace(codes))
            {
                return result;
            }

            string text = codes.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c >= '0' && c <= '9')
                {
                    result.Add(c == '0' ? 10 : c - '0');
                }
            }

            return result;
        }

        /// <summary>仅动态查询：从本次 AI 缓存结果取该位号码。</summary>
        private bool TryGetAiCaptureOnlyPredictBalls(int position, out List<int> balls)
        {
            // Only valid while a dynamic capture prediction is running and for positions 1 to 10.
            balls = null;
            if (!IsDynamicCaptureOnlyUi() || !_aiCaptureOnlyPredictRunning || position < 1 || position > 10)
            {
                return false;
            }

            List<DrawRecord> records = GetStatsQueryRecords();
            int periodCount = GetAiCapturePeriodCount();
            string latestDraw = records != null && records.Count > 0
                ? (records[0].DrawNumber ?? "")
                : "";
            if (_smartAiCache.Count == 0)
            {
                return false;
            }

            // An exact cache key for this position, period count and record set is tried first; a
            // missing, failed or local-fallback entry triggers a scan of the whole cache.
            string primaryKey = BuildSmartAiCacheKey(position, periodCount, records);
            SmartAiPredictResult result;
            if (!_smartAiCache.TryGetValue(primaryKey, out result)
                || result == null || !result.Ok || result.LocalFallback)
            {
                result = null;
                foreach (KeyValuePair<string, SmartAiPredictResult> kv in _smartAiCache)
                {
                    if (kv.Value == null || !kv.Value.Ok || kv.Value.LocalFallback
                        || string.IsNullOrEmpty(kv.Key))
                    {
                        continue;
                    }

                    // The scan reads the key as '|'-separated fields, with field 2 as the position
                    // and field 4 as the draw number. It accepts the first successful entry for
                    // this position whose draw matches the latest record, or any draw when there
                    // are no records.
                    string[] parts = kv.Key.Split(new char[] { '|' });
                    int pos;
                    if (parts.Length >= 5
                        && int.TryParse(parts[2], out pos)
                        && pos == position
                        && (string.IsNullOrEmpty(latestDraw)
                            || string.Equals(parts[4], latestDraw, StringComparison.Ordinal)))
                    {
                        result = kv.Value;
                        break;
                    }
                }
            }

            if (result == null || !result.Ok || result.LocalFallback || result.GridCells == null)
            {
                return false;
            }

            // Only the leading balls parsed from the grid cells are used; an entry that parses to
            // nothing counts as a miss.
            List<int> parsed = ExtractBallsFromSmartAiGridCells(result.GridCells);
            if (parsed == null || parsed.Count == 0)
            {
                return false;
            }

            balls = parsed;
            return true;
        }

        /// <summary>
        /// Merges two ranked lists into an order over balls 1 to 10. The ball at index i of a list
        /// of length n scores (n-i)*weight, and AI ranks weigh 1.15 against 1.0 for local ranks.
        /// </summary>
        private static List<int> RankPositionBallsByProbability(List<int> aiBalls, List<int> localBalls)
        {
            Dictionary<int, double> score = new Dictionary<int, double>();
            // Entries outside 1 to 10 are ignored. Adding works because every key is set to zero
            // before this local function is first called.
            void AddOrder(List<int> order, double weight)
            {
                if (order == null || order.Count == 0)
                {
                    return;
                }

                int n = order.Count;
                for (int i = 0; i < n; i++)
                {
                    int b = order[i];
                    if (b >= 1 && b <= 10)
                    {
                        score[b] += (n - i) * weight;
                    }
                }
            }

            for (int b = 1; b <= 10; b++)
            {
                score[b] = 0;
            }

            AddOrder(aiBalls, 1.15);
            AddOrder(localBalls, 1.0);

            // When both inputs are empty the result is empty; otherwise all ten balls are
            // returned, and unlisted balls score 0 and come last.
            if (aiBalls == null || aiBalls.Count == 0)
            {
                if (localBalls == null || localBalls.Count == 0)
                {
                    return new List<int>();
                }
            }

            // Example: AI [3,5] and local [5,3] give ball 3 a score of 2.3+1.0=3.3 and ball 5 a
            // score of 1.15+2.0=3.15, so 3 ranks first. Equal scores are ordered by ascending ball
            // number.
            return score
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key)
                .Select(kv => kv.Key)
                .ToList();
        }

        private void ClearAiCaptureOnlySharedCodes()
        {
        }

        /// <summary>
        /// Turns AI grid cell texts into balls, using only the first line of each cell and stopping
        /// once ten balls are collected.
        /// </summary>
        private static List<int> ExtractBallsFromSmartAiGridCells(string[] gridCells)
        {
            List<int> balls = new List<int>();
            if (gridCells == null)
            {
                return balls;
            }

            for (int i = 0; i < gridCells.Length && balls.Count < 10; i++)
            {
                string text = gridCells[i] ?? "";
                int nl = text.IndexOfAny(new char[] { '\r', '\n' });
                if (nl >= 0)
                {
                    text = text.Substring(0, nl);
                }

                text = text.Trim();
                // Cells holding "--" or nothing after trimming are skipped, so the result can be
                // shorter than the cell count.
                if (text == "--" || text.Length == 0)
                {
                    continue;
                }

                int n;
                // Numbers 0 to 10 are accepted, with 0 read as 10; "07" parses to 7. Other numbers
                // are skipped.
                if (int.TryParse(text, out n) && n >= 0 && n <= 10)
                {
                    balls.Add(n == 0 ? 10 : n);
                }
                else if (text.Length == 1 && text[0] >= '0' && text[0] <= '9')
                {
                    int d = text[0] - '0';
                    balls.Add(d == 0 ? 10 : d);
                }
            }

            return balls;
        }

        /// <summary>
        /// Debounces row refreshes after AI capture results change: each call restarts the timer,
        /// so a burst of calls within the interval produces one refresh.
        /// </summary>
        private void RefreshAiCaptureOnlyPredictResults()
        {
            if (!IsDynamicCaptureOnlyUi() || _positionSection == null)
            {
                return;
            }

            // The pending flag lets the tick tell a real request apart from a stale tick and
            // prevents a second refresh for the same request.
            _aiCaptureRefreshPending = true;
            if (_aiCaptureRefreshDebounceTimer == null)
            {
                // The timer and its handler are created once and reused, so repeated calls never
                // attach duplicate Tick handlers.
                _aiCaptureRefreshDebounceTimer = new System.Windows.Forms.Timer();
                _aiCaptureRefreshDebounceTimer.Interval = AiCaptureUiRefreshDebounceMs;
                _aiCaptureRefreshDebounceTimer.Tick += delegate
                {
                    _aiCaptureRefreshDebounceTimer.Stop();
                    // The timer stops itself on every tick, so each request refreshes at most
                    // once, and the tick does nothing once the form is disposed.
                    if (!_aiCaptureRefreshPending || IsDisposed)
                    {
                        return;
                    }

                    _aiCaptureRefreshPending = false;
                    // The mode is checked again at tick time because the user may leave dynamic
                    // mode during the delay.
                    if (!IsDynamicCaptureOnlyUi() || _positionSection == null)
                    {
                        return;
                    }

                    RefreshSmartNumberRows(_positionSection);
                };
            }

            _aiCaptureRefreshDebounceTimer.Stop();
            _aiCaptureRefreshDebounceTimer.Interval = AiCaptureUiRefreshDebounceMs;
            _aiCaptureRefreshDebounceTimer.Start();
        }

        /// <summary>
        /// Picks codeCount consecutive balls, centered on the center ball when it is known. A
        /// non-positive count or empty input gives an empty list, and a count that covers the whole
        /// list gives a copy of it.
        /// </summary>
        private static List<int> SelectSmartNumberDisplayBalls(
            List<int> balls,
            int codeCount,
            int centerCodeIndex,
            int centerBall)
        {
            if (balls == null || balls.Count == 0)
            {
                return new List<int>();
            }

            if (codeCount <= 0)
            {
                return new List<int>();
            }

            if (codeCount >= balls.Count)
            {
                return new List<int>(balls);
            }

            // An out-of-range explicit index falls back to the first occurrence of centerBall, and
            // with no center the list start is used.
            int centerIndex = centerCodeIndex;
            if (centerIndex < 0 || centerIndex >= balls.Count)
            {
                centerIndex = -1;
                if (centerBall > 0)
                {
                    for (int i = 0; i < balls.Count; i++)
                    {
                        if (balls[i] == centerBall)
                        {
                            centerIndex = i;
                            break;
                        }
                    }
                }
            }

            if (centerIndex < 0)
            {
                return balls.Take(codeCount).ToList();
            }

            // The window starts (codeCount-1)/2 before the center and is moved back inside the
            // list. Example: 8 balls, codeCount 5, center 6 gives start 4, moved to 3, returning
            // indices 3..7; center 1 gives start -1, moved to 0. With an even count the center
            // sits left of the middle.
            int start = centerIndex - (codeCount - 1) / 2;
            if (start < 0)
            {
                start = 0;
            }

            if (start + codeCount > balls.Count)
            {
                start = balls.Count - codeCount;
            }

            return balls.Skip(start).Take(codeCount).ToList();
        }

        /// <summary>
        /// Returns the explicit index when it is in range and either no center ball is given or the
        /// ball there matches. Otherwise it returns the first position of centerBall, or -1.
        /// </summary>
        private static int ResolveSmartNumberCenterIndex(
            List<int> balls,
            int centerBall,
            int explicitCenterIndex)
        {
            if (balls == null || balls.Count == 0)
            {
                return -1;
            }

            if (explicitCenterIndex >= 0 && explicitCenterIndex < balls.Count
                && (centerBall <= 0 || balls[explicitCenterIndex] == centerBall))
            {
                return explicitCenterIndex;
            }

            if (centerBall > 0)
            {
                for (int i = 0; i < balls.Count; i++)
                {
                    if (balls[i] == centerBall)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }
    }
}
