/*
 * Runs an AI re-ranking of the dynamic number schemes on a worker thread and lays out the
 * statistics grids and their per-row control panels. StartDynamicAiSchemeRank copies every setting
 * and record it needs on the UI thread, queues the AI call, and marshals the result back through
 * BeginInvoke to ApplyDynamicAiRankResult. That method drops results whose serial or epoch no
 * longer match, then refreshes the bottom-grid rows, labels, logs and saved state. The layout
 * helpers share StatsRowHeight, the selected query-combo index and the row lists of
 * _positionSection and _numberQuerySection. SyncLinkedQueryRowHeight runs them in order, with the
 * scroll-height recalculation last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns at once while a ranking is in flight, so the button and the guard flag together
        /// allow only one request from here at a time. With silent true, as on automatic runs after
        /// a new draw, the key-missing message and the key-status label updates are skipped.
        /// </summary>
        private void StartDynamicAiSchemeRank(bool silent = false, bool restartCycleOnApply = false)
        {
            restartCycleOnApply = false;
            if (_dynamicAiRanking) return;
            if (!IsSmartAiApiKeyConfigured())
            {
                if (!silent)
                {
                    SetDynamicStatusText("请先填AI密钥", false);
                    SetSmartAiKeyStatus("请先填密钥", Color.FromArgb(180, 110, 0));
                }
                return;
            }
            // Only the dynamic-number query mode uses AI ranking; in any other combo mode the call
            // does nothing and leaves the ranking flag clear.
            if (!IsDynamicNumberQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                return;
            }

            // Arena synthesis needs both settings; it picks the Top3 wording here and is passed to
            // the AI client so both sides agree on the request type.
            bool arenaSynthesis = GetDynamicArenaEnabled() && GetDynamicAiControlAll();
            _dynamicAiRanking = true;
            if (_positionSection?.DynamicAiRankBtn != null)
            {
                _positionSection.DynamicAiRankBtn.Enabled = false;
            }
            SetDynamicStatusText(arenaSynthesis ? "AI综合Top3中..." : "AI微调8码中...", true);
            AppendDynamicLog(!silent
                ? (arenaSynthesis ? "手动AI综合Top3..." : "手动AI微调8码...")
                : (arenaSynthesis ? "新开奖自动AI综合Top3..." : "新开奖自动AI微调8码..."));
            RefreshDynamicFeedbackPanel();
            if (!silent)
            {
                SetSmartAiKeyStatus("AI微调8码", Color.FromArgb(0, 70, 160));
            }

            // Everything below is read into locals on the UI thread so the worker delegate never
            // touches controls or mutable form state; the records are copied with ToList for the
            // same reason.
            string apiKey = (_appSettings?.SmartAiApiKey ?? "").Trim();
            string provider = GetSmartAiProvider();
            string model = GetSmartAiModel();
            var snapshot = GetStatsQueryRecords().ToList();
            string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
            EnsureDynamicSharedSchemeOrder();
            // When there are no shared hit counts or the shared order is invalid, a local ranking
            // is computed first so the order sent to the AI is usable. The last argument is true
            // when no draw has been processed yet.
            if (_dynamicSharedHitCounts == null || !StatsAnalysis.IsValidDynamicSchemeOrder(_dynamicSharedSchemeOrder))
            {
                ApplyLocalDynamicSchemeRank(snapshot, lotteryCode, string.IsNullOrEmpty(_dynamicSharedLastProcessedDraw));
                ApplySharedSchemeStateToAllRows();
            }
            int[] beforeArr = GetDynamicBeforeSettings();
            int[] afterArr = GetDynamicAfterSettings();
            // Epoch and serial are captured now and compared when the result arrives; a change to
            // either in between marks the result as stale.
            int rankEpoch = _dynamicAiRankEpoch;
            int rankSerial = ++_dynamicAiRankSerial;
            int evalPeriods = GetDynamicSchemeEvalPeriods();
            int runPeriods = GetDynamicSchemeRunPeriods();
            bool applyRestartCycle = restartCycleOnApply;
            bool continueOnMiss = GetDynamicContinueOnMiss();
            bool continueOnHit = GetDynamicContinueOnHit();
            // The applied order is cloned so later changes to the shared order cannot alter what
            // the worker sends.
            int[] appliedOrder = CloneDynamicSchemeOrder(_dynamicSharedSchemeOrder);
            var positionContexts = BuildDynamicAiPositionContexts(snapshot, lotteryCode, beforeArr, afterArr);

            ThreadPool.QueueUserWorkItem(delegate
            {
                SmartAiDynamicRankResult rankResult = SmartAiClient.RankDynamicSchemes(
                    apiKey, provider, model, snapshot, beforeArr, afterArr, evalPeriods, runPeriods,
                    lotteryCode, continueOnMiss, continueOnHit, appliedOrder, positionContexts, arenaSynthesis);
                // BeginInvoke can throw when the form handle is gone. The flag is then reset here
                // because ApplyDynamicAiRankResult will never run, and the guard would otherwise
                // block every later start.
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        ApplyDynamicAiRankResult(rankResult, silent, rankEpoch, rankSerial, applyRestartCycle);
                    });
                }
                catch
                {
                    _dynamicAiRanking = false;
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread. The busy flag is cleared and the button re-enabled before any
        /// other check, so a stale or failed result still frees the ranking for the next request.
        /// </summary>
        private void ApplyDynamicAiRankResult(
            SmartAiDynamicRankResult rankResult,
            bool silent,
            int rankEpoch,
            int rankSerial,
            bool restartCycleOnApply)
        {
            _dynamicAiRanking = false;
            if (_positionSection?.DynamicAiRankBtn != null)
            {
                _positionSection.DynamicAiRankBtn.Enabled = true;
            }
            if (rankSerial != _dynamicAiRankSerial)
            {
                AppendDynamicLog("AI评选结果已过期，已忽略");
                RefreshDynamicFeedbackPanel();
                return;
            }
            // Both staleness checks log the same message. A mismatched result changes neither
            // codes nor mapping.
            if (rankEpoch != _dynamicAiRankEpoch)
            {
                AppendDynamicLog("AI评选结果已过期，已忽略");
                RefreshDynamicFeedbackPanel();
                return;
            }
            // On failure the local scheme mapping and the previous AI codes stay as they are,
            // because this return comes before the codes are cleared.
            if (rankResult == null || !rankResult.Ok)
            {
                SetDynamicStatusText("AI推算失败", false);
                AppendDynamicLog("AI推算8码失败（映射保持本地不变）");
                RefreshDynamicFeedbackPanel();
                return;
            }

            _dynamicLastAiRankResult = rankResult;
            int[] beforeArr = GetDynamicBeforeSettings();
            int[] afterArr = GetDynamicAfterSettings();
            string lotteryCode = CurrentProfile()?.LotteryCode ?? "";

            // The position contexts are rebuilt from the current records, not the snapshot sent to
            // the AI, so the adjustment count compares the AI codes with what the grid shows now.
            var localCtxRecords = GetStatsQueryRecords();
            DynamicAiPositionContext[] localCtx = BuildDynamicAiPositionContexts(localCtxRecords, lotteryCode, beforeArr, afterArr);
            // Old codes are cleared first, so positions missing from this result end up with no AI
            // code instead of a leftover one.
            ClearDynamicAiPositionCodes();
            if (rankResult.PositionCodes != null)
            {
                foreach (KeyValuePair<int, string> kv in rankResult.PositionCodes)
                {
                    // Only positions 1 to 10 with exactly eight characters are kept. For example,
                    // an entry for key 11 or a seven-character string for key 3 is dropped and
                    // does not count toward nCodes.
                    if (kv.Key >= 1 && kv.Key <= 10 && !string.IsNullOrEmpty(kv.Value) && kv.Value.Length == 8)
                    {
                        _dynamicAiPositionCodes[kv.Key] = kv.Value;
                    }
                }
            }
            // The codes are tagged with the newest record's draw number, or an empty string when
            // there are no records, so later code can tell which draw they were made for.
            _dynamicAiCodesDrawKey = localCtxRecords != null && localCtxRecords.Count > 0
                ? (localCtxRecords[0].DrawNumber ?? "")
                : "";
            string mapBrief = FormatDynamicSchemeOrderBrief(_dynamicSharedSchemeOrder, beforeArr, afterArr, _dynamicSharedHitCounts, lotteryCode);
            if (rankResult.UsedAi)
            {
                int nCodes = _dynamicAiPositionCodes.Count;
                int nAdj = CountDynamicAiAdjustments(rankResult.PositionCodes, localCtx);
                AppendDynamicLog("AI8码生效 " + nCodes + "位 微调" + nAdj + "位（"
                    + (GetDynamicArenaEnabled() && GetDynamicAiControlAll() ? "综合Top3" : "微调")
                    + "）→ " + mapBrief);
            }
            else
            {
                string err = string.IsNullOrWhiteSpace(rankResult.Error) ? "AI未返回8码" : rankResult.Error.Trim();
                AppendDynamicLog(err + "（映射不变）→ " + mapBrief);
            }
            // Local order and hit counts are stored only when their lengths pass these checks
            // (exactly 3 entries for the order, at least 8 for counts); otherwise the previous
            // values are kept.
            if (rankResult.LocalSchemeOrder != null && rankResult.LocalSchemeOrder.Length == 3)
            {
                _dynamicLastLocalSchemeOrder = CloneDynamicSchemeOrder(rankResult.LocalSchemeOrder);
            }
            if (rankResult.LocalHitCounts != null && rankResult.LocalHitCounts.Length >= 8)
            {
                _dynamicLastLocalHitCounts = CloneDynamicHitCounts(rankResult.LocalHitCounts);
            }
            if (rankResult.HitCounts != null && rankResult.HitCounts.Length >= 8)
            {
                _dynamicSharedHitCounts = CloneDynamicHitCounts(rankResult.HitCounts);
            }
            // Shared state is pushed to every row before the grid pass below, so UpdateStatsRow
            // uses the new hit counts.
            ApplySharedSchemeStateToAllRows();

            // The batch update is paired with try/finally, so the grid leaves batch mode even if a
            // row update throws.
            BeginStatsGridBatchUpdate();
            try
            {
                if (_positionSection != null)
                {
                    foreach (StatsRowUi row in _positionSection.Rows)
                    {
                        // Only function-mode rows in the bottom grid get arena and AI codes,
                        // applied in that order after the row's own stats refresh.
                        if (row.Mode == StatsRowMode.Function && row.Grid == _positionSection.SecondGrid)
                        {
                            UpdateStatsRow(row);
                            TryApplyArenaCodesToRow(row, lotteryCode, GetDynamicSchemeHistoryRecords());
                            TryApplyDynamicAiCodesToRow(row, lotteryCode);
                        }
                    }
                }
            }
            finally
            {
                EndStatsGridBatchUpdate();
            }

            UpdateDynamicSchemeMapLabel(_dynamicSharedSchemeOrder, beforeArr, afterArr, _dynamicSharedHitCounts, _dynamicSharedCycleCount);
            // The status text always shows this computed summary. The status label uses
            // rankResult.Error first, then rankResult.Summary, then this text.
            string rankSummary = !rankResult.UsedAi
                ? "AI未返回8码"
                : (GetDynamicArenaEnabled() && GetDynamicAiControlAll()
                    ? ("AI综合Top3 " + _dynamicAiPositionCodes.Count + "位")
                    : ("AI8码 " + _dynamicAiPositionCodes.Count + "位"));
            string msg = string.IsNullOrWhiteSpace(rankResult.Summary) ? rankSummary : rankResult.Summary;
            if (!string.IsNullOrWhiteSpace(rankResult.Error))
            {
                msg = rankResult.Error;
            }
            SetDynamicStatusText(rankSummary, false);
            if (!silent)
            {
                SetSmartAiKeyStatus(rankResult.UsedAi ? "8码已推算" : "推算未完成", Color.FromArgb(16, 128, 88));
                if (_statusLabel != null)
                {
                    _statusLabel.Text = msg;
                }
            }
            RefreshOutputQueryPageIfVisible();
            UpdateDynamicAiFeedback(rankResult);
            SaveDynamicRuntimeState();
        }
        /// <summary>
        /// Reads the hide count from the row's box (8 passed as default, 0 and 10 as bounds), then
        /// clamps again, so the result always lies in 0 to 10.
        /// </summary>
        private static int ResolveBaselineHideCount(StatsRowUi row)
        {
            int raw = ReadIssueText(row != null ? row.HideCountBox : null, 8, 0, 10);
            if (raw < 0) raw = 0;
            if (raw > 10) raw = 10;
            return raw;
        }

        /// <summary>
        /// Fills one bottom-grid row with baseline data for the row's position. Skipping happens
        /// only when the row index is outside the grid.
        /// </summary>
        private void UpdateBaselineStatsRow(StatsRowUi row, DataGridView grid, List<DrawRecord> records, string lotteryCode)
        {
            if (row == null || grid == null || row.RowIndex < 0 || row.RowIndex >= grid.Rows.Count)
            {
                return;
            }

            int causePosition = ResolveDynamicRowPosition(row, lotteryCode);
            int hideCount = ResolveBaselineHideCount(row);
            // With no records, or a position outside 1 to MaxPosition, all ten cells show "--" and
            // both number boxes are emptied, so old numbers never stay beside a blank row.
            if (records == null || records.Count == 0 || causePosition < 1 || causePosition > StatsAnalysis.MaxPosition(lotteryCode))
            {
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
                return;
            }

            // Writes ten cells by index, so the grid needs at least ten columns and the display
            // array at least ten entries.
            string[] display = StatsAnalysis.CalcBaselinePositionDisplay(records, causePosition, lotteryCode);
            for (int i = 0; i < 10; i++)
            {
                grid.Rows[row.RowIndex].Cells[i].Value = display[i];
            }
            grid.InvalidateRow(row.RowIndex);

            // The first hideCount top balls go to the hidden box and the rest to the sorted box.
            // For example, with hideCount 3 and top balls 5,2,9,0,7, hidden shows the digits of
            // 5,2,9 and sorted those of 0,7.
            List<int> topBalls = StatsAnalysis.ExtractBaselineTopBalls(display, 10, lotteryCode);
            List<int> hiddenBalls = topBalls.Take(hideCount).ToList();
            List<int> sortedBalls = topBalls.Skip(hideCount).ToList();
            if (row.SortedNumbersBox != null)
            {
                row.SortedNumbersBox.Text = string.Concat(sortedBalls.Select(FormatFunctionBallDigit));
            }
            if (row.HiddenNumbersBox != null)
            {
                row.HiddenNumbersBox.Text = string.Concat(hiddenBalls.Select(FormatFunctionBallDigit));
            }
        }

        /// <summary>
        /// Besides hiding the paste button, widens the hidden-numbers box to 88 and sets the centre
        /// digit index to -1 on both the box and the row, so no digit is drawn highlighted.
        /// </summary>
        private static void HideStatsRowPasteControl(StatsRowUi row)
        {
            if (row?.PasteBtn != null)
            {
                row.PasteBtn.Visible = false;
            }

            if (row?.HiddenNumbersBox != null)
            {
                row.HiddenNumbersBox.Width = 88;
                CenterHighlightTextBox centerBox = row.HiddenNumbersBox as CenterHighlightTextBox;
                if (centerBox != null)
                {
                    centerBox.CenterDigitIndex = -1;
                }
                row.DynamicCenterDigitIndex = -1;
            }
        }

        /// <summary>
        /// Changes function-row controls between linked and other modes: issue box and label only
        /// in linked mode, the query button also in smart-AI-like modes except on the capture-only
        /// smart-AI page, and the position box only outside linked mode.
        /// </summary>
        private void ApplyLinkedQueryRowControls(StatsSectionUi section)
        {
            if (section == null)
            {
                return;
            }

            bool linked = section.FunctionQueryCombo != null && IsLinkedNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            bool smartAiLike = section.FunctionQueryCombo != null && IsSmartAiLikeQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode != StatsRowMode.Function)
                {
                    continue;
                }

                if (row.IssueBox != null)
                {
                    row.IssueBox.Visible = linked;
                    row.IssueBox.ReadOnly = !linked;
                }
                if (row.IssueLabel != null)
                {
                    row.IssueLabel.Visible = linked;
                }
                if (row.QueryBtn != null)
                {
                    row.QueryBtn.Visible = (linked || smartAiLike) && !IsDynamicCaptureOnlySmartAiPage();
                }
                if (row.PrefixLabel != null)
                {
                    // The prefix label widens to 60 in linked mode to hold the streak label for
                    // the row index; other modes keep width 30 and leave the text to
                    // UpdateFunctionQueryRowLabels.
                    row.PrefixLabel.Size = linked ? new Size(60, 18) : new Size(30, 18);
                    if (linked)
                    {
                        row.PrefixLabel.Text = FormatLinkedQueryRowStreakLabel(row.RowIndex);
                    }
                }
                if (row.PositionBox != null)
                {
                    row.PositionBox.Visible = !linked;
                }
            }

            if (_numberQuerySection == null)
            {
                return;
            }

            // Top number rows use the linked row height only in linked mode; bottom function rows
            // always use the bottom grid's current row height, so panels stay aligned with the
            // grid rows.
            int topRowHeight = GetStatsTopGridRowHeight(section);
            int bottomRowHeight = GetStatsGridRowHeight(section);
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode == StatsRowMode.Number)
                {
                    SyncStatsRowControlPanelLayout(row, linked ? topRowHeight : StatsRowHeight);
                }
            }
            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode == StatsRowMode.Function)
                {
                    SyncStatsRowControlPanelLayout(row, bottomRowHeight);
                }
            }
        }

        /// <summary>
        /// Chase mode hides the whole bottom grid, setting its height to 0 so height-based layout
        /// collapses, plus every function row's control panel and position box, and the group box
        /// of query controls.
        /// </summary>
        private void ApplyChaseQueryRowControls(StatsSectionUi section)
        {
            if (section == null)
            {
                return;
            }

            bool chase = section.FunctionQueryCombo != null && IsChaseNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            if (section.SecondGrid != null)
            {
                section.SecondGrid.Visible = !chase;
                if (chase)
                {
                    section.SecondGrid.Height = 0;
                }
            }

            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode != StatsRowMode.Function)
                {
                    continue;
                }
                if (row.ControlPanel != null)
                {
                    row.ControlPanel.Visible = !chase;
                }
                if (row.PositionBox != null)
                {
                    row.PositionBox.Visible = !chase;
                    if (chase)
                    {
                        row.PositionBox.ReadOnly = true;
                    }
                }
            }

            if (section.FunctionQueryControlsGroupBox != null)
            {
                section.FunctionQueryControlsGroupBox.Visible = !chase;
            }
        }

        /// <summary>
        /// Places the group box that holds the bottom rows' control panels so its caption sits just
        /// above the grid top, and shows a panel only for rows that IsActivePositionMappedBottomRow
        /// accepts.
        /// </summary>
        private void SyncFunctionQueryControlsGroupBox(StatsSectionUi section, int gridTopY, int rowHeight, bool visible)
        {
            GroupBox box = section?.FunctionQueryControlsGroupBox;
            if (box == null)
            {
                return;
            }

            box.Visible = visible;
            if (!visible)
            {
                return;
            }

            // A visible bottom grid's real top overrides the gridTopY argument, so the box follows
            // the grid after it moves.
            if (section.SecondGrid != null && section.SecondGrid.Visible)
            {
                gridTopY = section.SecondGrid.Location.Y;
            }

            // A count below 1 falls back to 10 rows. For example, 10 rows at height 30 give an
            // inner height of 302, plus the caption height and bottom padding.
            int bottomVisibleRows = GetFunctionQueryVisibleBottomRowCount(section);
            if (bottomVisibleRows < 1)
            {
                bottomVisibleRows = 10;
            }
            int boxInnerHeight = bottomVisibleRows * rowHeight + 2;
            const int boxHeaderReserveHeight = 21;
            box.Location = new Point(StatsQueryConditionsLeft, gridTopY - StatsFunctionQueryGroupCaptionHeight);
            box.Size = new Size(StatsQueryConditionsWidth, StatsFunctionQueryGroupCaptionHeight + boxInnerHeight + StatsFunctionQueryGroupPadBottom);
            box.ForeColor = Color.FromArgb(0, 70, 160);

            int visibleIndex = 0;
            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode != StatsRowMode.Function || row.ControlPanel == null || row.Grid != section.SecondGrid)
                {
                    continue;
                }

                bool rowVisible = IsActivePositionMappedBottomRow(row, section);
                row.ControlPanel.Visible = rowVisible;
                if (rowVisible)
                {
                    // Panels are stacked from 21 pixels down (below the caption) in visible order,
                    // not by RowIndex, so hidden rows leave no gaps.
                    row.ControlPanel.Location = new Point(0, boxHeaderReserveHeight + visibleIndex * rowHeight);
                    row.ControlPanel.BackColor = Color.White;
                    row.ControlPanel.ForeColor = Color.FromArgb(30, 40, 55);
                    SyncStatsRowControlPanelLayout(row, rowHeight);
                    visibleIndex++;
                }
            }

            if (section.SecondGrid != null)
            {
                // Grid rows are hidden to match the panels. A grid row with no matching function
                // row stays visible.
                for (int i = 0; i < section.SecondGrid.Rows.Count; i++)
                {
                    StatsRowUi functionRow = section.Rows.FirstOrDefault(r =>
                        r.Mode == StatsRowMode.Function && r.Grid == section.SecondGrid && r.RowIndex == i);
                    section.SecondGrid.Rows[i].Visible = functionRow == null || IsActivePositionMappedBottomRow(functionRow, section);
                }
            }

            // Brought to front so the box draws over the grid it overlaps.
            box.BringToFront();
        }

        /// <summary>
        /// Heights below StatsRowHeight are raised to it. Inputs are centred with pad = max(4,
        /// (height - 20) / 2) and labels placed 3 pixels lower. For example, height 30 gives pad 5
        /// and labels at 8; height 24 gives pad 4 and labels at 7.
        /// </summary>
        private void SyncStatsRowControlPanelLayout(StatsRowUi row, int rowHeight)
        {
            if (row == null || row.ControlPanel == null)
            {
                return;
            }
            if (rowHeight < StatsRowHeight)
            {
                rowHeight = StatsRowHeight;
            }
            row.ControlPanel.Height = rowHeight;
            int pad = Math.Max(4, (rowHeight - 20) / 2);
            int labelTextY = pad + 3;
            MoveStatsRowControlY(row.PrefixLabel, labelTextY);
            MoveStatsRowControlY(row.NumberBox, pad);
            MoveStatsRowControlY(row.MidBox, pad);
            MoveStatsRowControlY(row.PositionBox, pad);
            MoveStatsRowControlY(row.IssueLabel, labelTextY);
            MoveStatsRowControlY(row.IssueBox, pad);
            MoveStatsRowControlY(row.QueryBtn, pad);
            MoveStatsRowControlY(row.SortedNumbersLabel, labelTextY);
            MoveStatsRowControlY(row.SortedNumbersBox, pad);
            MoveStatsRowControlY(row.HideCountLabel, labelTextY);
            MoveStatsRowControlY(row.HideCountBox, pad);
            MoveStatsRowControlY(row.HiddenNumbersBox, pad);
            MoveStatsRowControlY(row.PasteBtn, pad);
        }

        /// <summary>
        /// Changes only the Y coordinate and keeps X, so horizontal placement made when the row was
        /// created is preserved.
        /// </summary>
        private static void MoveStatsRowControlY(Control ctrl, int y)
        {
            if (ctrl != null)
            {
                ctrl.Location = new Point(ctrl.Location.X, y);
            }
        }

        /// <summary>
        /// Returns the Y where the lower part starts: the capture-only smart-number page has its
        /// own anchor; otherwise it is below the number-query grid (gap 8 on the capture-only
        /// smart-AI page, else 28); otherwise the section's stored anchor.
        /// </summary>
        private int GetLinkedSplitAnchorY(StatsSectionUi section)
        {
            if (IsDynamicCaptureOnlySmartNumberPage())
            {
                return GetDynamicCaptureOnlyContentAnchorY();
            }

            if (_numberQuerySection != null && _numberQuerySection.Grid != null)
            {
                int gap = IsDynamicCaptureOnlySmartAiPage() ? 8 : 28;
                return _numberQuerySection.Grid.Location.Y + _numberQuerySection.Grid.Height + gap;
            }

            if (section == null)
            {
                return 0;
            }

            return section.SplitAnchorY;
        }

        /// <summary>
        /// The scroll content ends 8 pixels below the lowest visible grid, chosen per page mode,
        /// plus a 12-pixel margin. The width is fixed at 934, so only the vertical extent follows
        /// the layout.
        /// </summary>
        private void RecalcStatsScrollHeight(StatsSectionUi section)
        {
            if (section == null)
            {
                return;
            }

            int contentHeight;
            if (IsDynamicCaptureOnlySmartNumberPage())
            {
                contentHeight = section.SplitAnchorY;
                if (section.Grid != null && section.Grid.Visible)
                {
                    contentHeight = section.Grid.Location.Y + section.Grid.Height + 8;
                }
                else if (section.SecondGrid != null && section.SecondGrid.Visible)
                {
                    contentHeight = section.SecondGrid.Location.Y + section.SecondGrid.Height + 8;
                }
            }
            else if (ShouldShowFunctionQueryBottomGrid(section) && section.SecondGrid != null)
            {
                contentHeight = section.SecondGrid.Location.Y + section.SecondGrid.Height + 8;
            }
            else if (_numberQuerySection != null && _numberQuerySection.Grid != null)
            {
                contentHeight = _numberQuerySection.Grid.Location.Y + _numberQuerySection.Grid.Height + 8;
            }
            else
            {
                contentHeight = section.SecondGrid == null
                    ? section.SplitAnchorY
                    : section.SecondGrid.Location.Y + section.SecondGrid.Height + 8;
            }
            _statsScrollContentHeight = contentHeight + 12;
            _statsScroll.AutoScrollMinSize = new Size(934, _statsScrollContentHeight);
            // Tabs are brought forward after resizing so they stay above the grids in the scroll
            // panel.
            BringFunctionQueryTabsToFront(section);
        }

        /// <summary>
        /// Linked mode always uses the default row height. In other modes the first row of the
        /// position section's bottom grid sets the height, so panels match whatever height that
        /// grid already has.
        /// </summary>
        private int GetStatsGridRowHeight(StatsSectionUi section)
        {
            if (section != null && section.FunctionQueryCombo != null
                && IsLinkedNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
            {
                return StatsRowHeight;
            }

            if (_positionSection != null && _positionSection.SecondGrid != null && _positionSection.SecondGrid.Rows.Count > 0)
            {
                return _positionSection.SecondGrid.Rows[0].Height;
            }
            return StatsRowHeight;
        }

        private int GetStatsTopGridRowHeight(StatsSectionUi section)
        {
            if (section != null && section.FunctionQueryCombo != null
                && IsLinkedNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
            {
                return StatsLinkedRowHeight;
            }
            return StatsRowHeight;
        }

        /// <summary>
        /// Shows the first visibleCount number rows of the top grid. Higher rows get height 0 and a
        /// hidden panel, and visible panels are placed at grid top + 1 + visibleIndex × rowHeight.
        /// </summary>
        private void SyncNumberQueryTopRowLayout(StatsSectionUi section)
        {
            if (_numberQuerySection == null || _numberQuerySection.Grid == null)
            {
                return;
            }

            int visibleCount = GetNumberQueryVisibleTopRowCount(section);
            _numberQuerySection.Grid.Visible = visibleCount > 0;
            int rowHeight = GetStatsTopGridRowHeight(section);
            bool linkedQuery = section != null && section.FunctionQueryCombo != null
                && IsLinkedNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            DataGridView grid = _numberQuerySection.Grid;
            int anchorY = grid.Location.Y;
            int visibleIndex = 0;
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode != StatsRowMode.Number)
                {
                    continue;
                }

                bool rowVisible = row.RowIndex < visibleCount;
                if (row.ControlPanel != null)
                {
                    row.ControlPanel.Visible = rowVisible;
                }
                // Panel visibility is set before this check, so a row beyond the grid's row count
                // still has its panel hidden or shown even though there is no grid row to size.
                if (row.RowIndex >= grid.Rows.Count)
                {
                    continue;
                }
                if (!rowVisible)
                {
                    grid.Rows[row.RowIndex].Height = 0;
                    continue;
                }

                grid.Rows[row.RowIndex].Height = rowHeight;
                if (row.ControlPanel != null)
                {
                    int labelY = anchorY + 1 + visibleIndex * rowHeight;
                    row.ControlPanel.Location = new Point(row.ControlPanel.Location.X, labelY);
                    SyncStatsRowControlPanelLayout(row, rowHeight);
                    visibleIndex++;
                }
            }
            // The grid is sized to its visible rows plus 2 for the border, or 0 when none are
            // visible. Linked mode removes vertical cell padding to fit its row height.
            grid.Height = visibleCount > 0 ? rowHeight * visibleCount + 2 : 0;
            int topPad = linkedQuery ? 0 : 4;
            grid.DefaultCellStyle.Padding = new Padding(0, topPad, 0, topPad);
        }

        /// <summary>
        /// The order matters: grid heights first, then top-row placement that reads them, then
        /// control visibility, with chase changes after linked ones so chase can hide what linked
        /// showed. The scroll height comes last because it reads the final grid positions and
        /// sizes.
        /// </summary>
        private void SyncLinkedQueryRowHeight(StatsSectionUi section)
        {
            if (section == null)
            {
                return;
            }
            bool linked = section.FunctionQueryCombo != null && IsLinkedNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            int topRowHeight = GetStatsTopGridRowHeight(section);
            int bottomRowHeight = GetStatsGridRowHeight(section);

            if (_numberQuerySection != null && _numberQuerySection.Grid != null)
            {
                ApplyStatsGridRowHeight(_numberQuerySection.Grid, topRowHeight, linked);
                SyncNumberQueryTopRowLayout(section);
            }
            if (section.SecondGrid != null)
            {
                ApplyStatsGridRowHeight(section.SecondGrid, bottomRowHeight);
            }
            ApplyLinkedQueryRowControls(section);
            ApplyChaseQueryRowControls(section);
            SyncLinkedQuerySplitHeader(section);
            RecalcStatsScrollHeight(section);
        }

        /// <summary>
        /// Sets the height on the template for future rows and on every existing row. Padding is
        /// set on every cell too, since per-cell styles override the default style. Grid height =
        /// rows × height + 2 for the border.
        /// </summary>
        private static void ApplyStatsGridRowHeight(DataGridView grid, int rowHeight, bool linkedCellStyle = false)
        {
            if (grid == null)
            {
                return;
            }
            grid.RowTemplate.Height = rowHeight;
            int cellPad = linkedCellStyle ? 0 : 4;
            grid.DefaultCellStyle.Padding = new Padding(0, cellPad, 0, cellPad);
            foreach (DataGridViewRow row in grid.Rows)
            {
                row.Height = rowHeight;
                foreach (DataGridViewCell cell in row.Cells)
                {
                    cell.Style.Padding = new Padding(0, cellPad, 0, cellPad);
                }
            }
            grid.Height = rowHeight * grid.Rows.Count + 2;
        }

        /// <summary>
        /// DataGridView's DoubleBuffered property is not public, so it is set through reflection to
        /// turn on double-buffered painting for this grid.
        /// </summary>
        private static void EnableGridDoubleBuffer(DataGridView grid)
        {
            if (grid == null)
            {
                return;
            }
            typeof(DataGridView).InvokeMember(
                "DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty,
                null,
                grid,
                new object[] { true });
        }

        /// <summary>
        /// Function-row prefixes are chosen in a fixed order of mode checks. The first match wins,
        /// so an index that matches more than one mode gets the label of the earlier check.
        /// Unmatched modes show "号码" only for index 0.
        /// </summary>
        private void UpdateFunctionQueryRowLabels(StatsSectionUi section)
        {
            if (section == null || section.FunctionQueryCombo == null)
            {
                return;
            }
            int index = section.FunctionQueryCombo.SelectedIndex;
            bool recentOneQuery = IsRecentNumberQueryComboIndex(index);
            bool linkedQuery = IsLinkedNumberQueryComboIndex(index);
            bool numberQuery = index == 0;

            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode != StatsRowMode.Function || row.PrefixLabel == null)
                {
                    continue;
                }
                if (recentOneQuery)
                {
                    row.PrefixLabel.Text = "号码";
                }
                else if (linkedQuery)
                {
                    row.PrefixLabel.Text = FormatLinkedQueryRowStreakLabel(row.RowIndex);
                }
                else if (IsChaseNumberQueryComboIndex(index))
                {
                    row.PrefixLabel.Text = FormatChaseQueryRowStreakLabel(row.RowIndex);
                }
                else if (IsSmartAiLikeQueryComboIndex(index))
                {
                    row.PrefixLabel.Text = IsSmartAiNumberQueryMode() ? "号码" : "位置";
                }
                else if (IsBaselineQueryComboIndex(index))
                {
                    row.PrefixLabel.Text = "位置";
                }
                else if (IsDynamicNumberQueryComboIndex(index))
                {
                    row.PrefixLabel.Text = "位置";
                }
                else
                {
                    row.PrefixLabel.Text = numberQuery ? "号码" : "位置";
                }
            }

            if (_numberQuerySection == null)
            {
                return;
            }
            // Number rows use a shorter check: recent and smart-AI modes as above, otherwise "位置"
            // for any of the listed position-like modes and "号码" for the rest.
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode != StatsRowMode.Number || row.PrefixLabel == null)
                {
                    continue;
                }
                if (recentOneQuery)
                {
                    row.PrefixLabel.Text = "号码";
                }
                else if (IsSmartAiLikeQueryComboIndex(index))
                {
                    row.PrefixLabel.Text = IsSmartAiNumberQueryMode() ? "号码" : "位置";
                }
                else
                {
                    row.PrefixLabel.Text = IsPositionQueryComboIndex(index) || IsAutoSwitchQueryComboIndex(index)
                          || IsPosChaseSwitchQueryComboIndex(index) || IsBaselineQueryComboIndex(index)
                          || IsDynamicNumberQueryComboIndex(index)
                        ? "位置"
                        : "号码";
                }
            }
        }

        /// <summary>
        /// Uses the default when the box is missing, hidden on a function row, or on a number row
        /// in recent-number mode; otherwise it reads the box within 1 to 9999.
        /// </summary>
        private static int ReadStatsRowIssueCount(StatsRowUi row, int defaultValue)
        {
            if (row == null || row.IssueBox == null)
            {
                return defaultValue;
            }
            if (row.Mode == StatsRowMode.Function && !row.IssueBox.Visible)
            {
                return defaultValue;
            }
            if (row.Mode == StatsRowMode.Number && row.Section != null && row.Section.FunctionQueryCombo != null
                && IsRecentNumberQueryComboIndex(row.Section.FunctionQueryCombo.SelectedIndex))
            {
                return defaultValue;
            }
            return ReadIssueText(row.IssueBox, defaultValue, 1, 9999);
        }

        /// <summary>
        /// Builds the top number-query section under a combo panel at y. The section shares the
        /// position section's combo, so both react to the same selection. It returns the Y for the
        /// next content, 8 pixels below the grid.
        /// </summary>
        private int AddStatsSectionWithComboHeader(int y, StatsSectionUi positionSection, int[] defaultIssues)
        {
            StatsSectionUi numberSection = new StatsSectionUi { Mode = StatsRowMode.Number };
            _statsSections.Add(numberSection);

            Panel comboPanel = positionSection.FunctionQueryComboPanel = CreateStatsFunctionQueryComboPanel(y, positionSection);
            numberSection.FunctionQueryCombo = positionSection.FunctionQueryCombo;
            _statsScroll.Controls.Add(comboPanel);
            y += comboPanel.Height + 2;

            numberSection.Grid = CreateStatsGrid(StatsRowMode.Number, y, StatsNumberQueryTopRowCount);
            numberSection.Track(numberSection.Grid, y);
            _statsScroll.Controls.Add(numberSection.Grid);

            int anchorY = y;
            for (int i = 0; i < StatsNumberQueryTopRowCount; i++)
            {
                // Rows beyond the defaults array reuse its last entry; for example, defaults {10,
                // 20} with three rows give 10, 20, 20.
                int issue = i < defaultIssues.Length ? defaultIssues[i] : defaultIssues[defaultIssues.Length - 1];
                // Panels are placed one StatsRowHeight apart, 1 pixel below the grid top, matching
                // the top layout before any linked-mode resize.
                int labelY = anchorY + 1 + i * StatsRowHeight;
                StatsRowUi row = CreateStatsRowControls(
                    numberSection, StatsRowMode.Number, labelY, issue, i + 1, i);
                row.Grid = numberSection.Grid;
                numberSection.Rows.Add(row);
                numberSection.Track(row.ControlPanel, labelY);
                _statsScroll.Controls.Add(row.ControlPanel);
            }

            return anchorY + numberSection.Grid.Height + 8;
        }
    }
}
