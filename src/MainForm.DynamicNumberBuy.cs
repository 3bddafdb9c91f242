/*
 * Tracks a shared "dynamic number" scheme state across the function rows and drives it from each
 * new list of draws, where records[0] is the newest draw. AdvanceDynamicSharedSchemeState finds
 * the draws newer than _dynamicSharedLastProcessedDraw and replays them oldest first through
 * ProcessOneDynamicDraw. That method judges each row's previous center ball against the draw,
 * moves the row's miss streak (tier 0–2), records bets and re-ranks the scheme order when a cycle
 * resets. The resulting order, hit counts, cycle count and miss streaks live in the
 * _dynamicShared* fields and row fields, and are saved and restored per lottery code through
 * _dynamicRuntimeStore. UpdateDynamicNumberStatsRow and ApplyDynamicNumberQueryRowControls then
 * render that state into each grid row and its controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Switches the section's controls between dynamic-number mode and normal mode. If the
        /// combo is missing or is not on a dynamic index, both dynamic panels are hidden and no row
        /// is touched. Otherwise only Function-mode rows are reshaped: a fixed read-only position,
        /// a hidden mid box, and a read-only hide count.
        /// </summary>
        private void ApplyDynamicNumberQueryRowControls(StatsSectionUi section)
        {
            if (section == null)
            {
                return;
            }
            // A null combo is treated the same as a non-dynamic selection.
            if (section.FunctionQueryCombo == null || !IsDynamicNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
            {
                if (section.DynamicRulePanel != null)
                {
                    section.DynamicRulePanel.Visible = false;
                }
                if (section.DynamicReviewPanel != null)
                {
                    section.DynamicReviewPanel.Visible = false;
                }
                return;
            }
            if (section.DynamicRulePanel != null)
            {
                section.DynamicRulePanel.Visible = true;
                // The rule panel is filled from stored settings only when it is being shown.
                SyncDynamicRulePanelFromSettings(section);
            }
            if (section.DynamicReviewPanel != null)
            {
                section.DynamicReviewPanel.Visible = true;
            }
            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode != StatsRowMode.Function)
                {
                    continue;
                }
                if (row.PrefixLabel != null)
                {
                    row.PrefixLabel.Text = "位置";
                    row.PrefixLabel.Visible = true;
                    row.PrefixLabel.ForeColor = Color.FromArgb(30, 40, 55);
                }
                if (row.PositionBox != null)
                {
                    // The position is always the 1-based row index, so row 0 shows "1". It is
                    // written only when it differs from the current text.
                    string idx = (row.RowIndex + 1).ToString();
                    if (row.PositionBox.Text != idx)
                    {
                        row.PositionBox.Text = idx;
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
                    // A blank hide count, or one that ReadIssueText reads as 0, is reset to "8"
                    // before the box is locked.
                    if (string.IsNullOrWhiteSpace(row.HideCountBox.Text) || ReadIssueText(row.HideCountBox, 0, 0, 10) == 0)
                    {
                        row.HideCountBox.Text = "8";
                    }
                    row.HideCountBox.ReadOnly = true;
                }
                HideStatsRowPasteControl(row);
            }
            // Number-mode rows in the number query section lose their control panel while dynamic
            // mode is on.
            if (_numberQuerySection != null)
            {
                foreach (StatsRowUi row in _numberQuerySection.Rows)
                {
                    if (row.Mode != StatsRowMode.Number)
                    {
                        continue;
                    }
                    if (row.ControlPanel != null)
                    {
                        row.ControlPanel.Visible = false;
                    }
                    HideStatsRowPasteControl(row);
                }
            }
        }

        /// <summary>
        /// Fills the 10 cells of one grid row with the window of numbers around the latest ball at
        /// this row's position. It also stores that ball as the row's center, which the next
        /// ProcessOneDynamicDraw judges against. Out-of-range row indexes return without change.
        /// </summary>
        private void UpdateDynamicNumberStatsRow(StatsRowUi row, DataGridView grid, List<DrawRecord> records, string lotteryCode)
        {
            if (row == null || grid == null || row.RowIndex < 0 || row.RowIndex >= grid.Rows.Count)
            {
                return;
            }
            // In smart-monitor mode no cells are filled. Only the first Function row of the
            // position section's second grid triggers the external-window sync, so the sync runs
            // once per refresh rather than once per row.
            if (IsSmartMonitorQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                if (row.Mode == StatsRowMode.Function && ReferenceEquals(row.Grid, _positionSection?.SecondGrid) && row.RowIndex == 0)
                {
                    SyncSmartMonitorFromExternalWindow(false);
                }
                return;
            }
            int position = ResolveDynamicRowPosition(row, lotteryCode);

            // Without records or with a position outside 1..MaxPosition, all 10 cells show "--"
            // and both number boxes are cleared. The same blanking repeats below when no ball can
            // be read.
            if (records == null || records.Count == 0 || position < 1 || position > StatsAnalysis.MaxPosition(lotteryCode))
            {
                for (int col = 0; col < 10; col++)
                {
                    grid.Rows[row.RowIndex].Cells[col].Value = "--";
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

            string latestDraw = records[0].DrawNumber ?? "";
            int latestBall = GetLatestBallAtPosition(records, position, lotteryCode);
            if (latestBall <= 0)
            {
                for (int col = 0; col < 10; col++)
                {
                    grid.Rows[row.RowIndex].Cells[col].Value = "--";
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

            // The shared order must exist before the row takes it. The row's order and cycle count
            // are overwritten from the shared state on every refresh, so per-row order changes do
            // not survive here.
            EnsureDynamicSharedSchemeOrder();
            int[] beforeArr = GetDynamicBeforeSettings();
            int[] afterArr = GetDynamicAfterSettings();
            EnsureDynamicSchemeOrder(row);
            row.DynamicSchemeOrder = CloneDynamicSchemeOrder(_dynamicSharedSchemeOrder);
            row.DynamicCycleCount = _dynamicSharedCycleCount;
            ClampDynamicMissStreak(row);
            // The center and last draw are set from the newest record. ProcessOneDynamicDraw reads
            // DynamicLastCenter as the ball to judge the next draw against.
            row.DynamicLastCenter = latestBall;
            row.DynamicLastProcessedDraw = latestDraw;
            int centerBall = latestBall;
            int effectiveBefore;
            int effectiveAfter;
            // The window's before/after sizes are chosen from beforeArr/afterArr by the row's
            // current miss streak through the scheme order. A higher tier can therefore select a
            // different window.
            StatsAnalysis.GetDynamicNumberWindowByOrder(
                row.DynamicMissStreak,
                row.DynamicSchemeOrder,
                beforeArr,
                afterArr,
                out effectiveBefore,
                out effectiveAfter);
            int[] values = StatsAnalysis.CalcNumberDynamicSequence(centerBall, effectiveBefore, effectiveAfter, true, lotteryCode);
            string[] displayDigits = new string[10];
            for (int col = 0; col < 10; col++)
            {
                // Any value below the lottery's minimum ball number is shown as "--" instead of a
                // digit.
                displayDigits[col] = values[col] >= StatsAnalysis.MinBallNumber(lotteryCode) ? FormatFunctionBallDigit(values[col]) : "--";
                grid.Rows[row.RowIndex].Cells[col].Value = displayDigits[col];
            }
            grid.InvalidateRow(row.RowIndex);
            if (row.MidBox != null)
            {
                row.MidBox.Visible = false;
                row.MidBox.Text = "";
            }
            if (row.PrefixLabel != null)
            {
                row.PrefixLabel.Text = "位置";
            }

            // The sorted-number box is filled from the effective window first. The arena codes and
            // then the AI codes are applied afterwards, in that order.
            UpdateDynamicNumberSortedNumbersBox(row, effectiveBefore, effectiveAfter);
            TryApplyArenaCodesToRow(row, lotteryCode, records);
            TryApplyDynamicAiCodesToRow(row, lotteryCode);
            // Shared labels and the smart monitor panel are refreshed only from the position-1
            // row. This avoids repeating the refresh for every row.
            if (position == 1)
            {
                UpdateDynamicSchemeMapLabel(_dynamicSharedSchemeOrder, beforeArr, afterArr, _dynamicSharedHitCounts, _dynamicSharedCycleCount);
                UpdateSmartMonitorPanel();
            }
        }

        /// <summary>
        /// Main per-refresh step that brings the shared scheme state up to the newest draw. It
        /// replays every pending draw in time order, then pushes the state to the rows, saves it,
        /// requests a cloud sync and refreshes the feedback and bet panels.
        /// </summary>
        private void AdvanceDynamicSharedSchemeState(List<DrawRecord> records, string lotteryCode)
        {
            if (records == null || records.Count == 0)
            {
                return;
            }
            // Miss streaks are first taken from the saved file, but only if that file was written
            // at the same last processed draw.
            SyncMissStreaksFromRuntimeStore(lotteryCode);

            List<int> pendingIndices = CollectPendingDynamicDrawIndices(records);
            if (pendingIndices.Count == 0)
            {
                // When no new draw exists, the rows are still re-aligned to the shared state, and
                // nothing is saved.
                ApplySharedSchemeStateToAllRows();
                return;
            }

            bool cycleReset = false;
            foreach (int drawIndex in pendingIndices)
            {
                // subRecords holds only the draws older than drawIndex, i.e. the history that
                // existed before that draw. The arena ranks on it, and its last argument is true
                // only for the newest pending draw.
                List<DrawRecord> subRecords = SliceRecordsFromDraw(records, drawIndex + 1);
                RunSchemeArenaRank(subRecords, lotteryCode, pendingIndices[pendingIndices.Count - 1] == drawIndex);
                // After the loop, cycleReset reflects only the last replayed draw, and that value
                // decides the AI auto-rank below.
                cycleReset = ProcessOneDynamicDraw(records, drawIndex, lotteryCode);
                // A history entry is written only once the shared track count is positive. It uses
                // the draw, hit and track fields that ProcessOneDynamicDraw has just set.
                if (_dynamicSharedLastTrackCount > 0)
                {
                    AppendDynamicDecisionHistory(
                        _dynamicSharedLastProcessedDraw,
                        lotteryCode,
                        _dynamicSharedLastHitCount,
                        _dynamicSharedLastTrackCount,
                        cycleReset);
                }
            }
            ApplySharedSchemeStateToAllRows();
            if (pendingIndices.Count > 0)
            {
                TryStartDynamicAiAutoRank(cycleReset);
            }
            SaveDynamicRuntimeState();
            _cloudSyncService?.RequestSyncSoon();
            RefreshDynamicFeedbackPanel();
            RefreshBetRecordPanel();
        }

        /// <summary>从最新一期往回定位所有「尚未判中」的期，按时间正序排列。</summary>
        private List<int> CollectPendingDynamicDrawIndices(List<DrawRecord> records)
        {
            List<int> indices = new List<int>();
            if (records == null || records.Count == 0)
            {
                return indices;
            }
            // With nothing processed yet, only the newest draw (index 0) is pending. The first run
            // therefore starts from the latest draw instead of replaying all history.
            if (string.IsNullOrEmpty(_dynamicSharedLastProcessedDraw))
            {
                indices.Add(0);
                return indices;
            }
            // The walk starts at the newest draw and stops at the last processed one; blank draw
            // numbers are skipped. If the last processed draw is not in the list, every non-blank
            // index becomes pending. Example: draws [105,104,103] with last=103 give [0,1],
            // reversed to [1,0], so 104 is replayed before 105.
            for (int i = 0; i < records.Count; i++)
            {
                string draw = records[i].DrawNumber ?? "";
                if (string.IsNullOrEmpty(draw))
                {
                    continue;
                }
                if (draw == _dynamicSharedLastProcessedDraw)
                {
                    break;
                }
                indices.Add(i);
            }
            // The indexes are reversed so the caller processes draws oldest first.
            indices.Reverse();
            return indices;
        }

        private static List<DrawRecord> SliceRecordsFromDraw(List<DrawRecord> records, int drawIndex)
        {
            // Null input or an index ≤ 0 returns the same list instance. An index at or past the
            // end returns an empty list.
            if (records == null || drawIndex <= 0)
            {
                return records;
            }
            if (drawIndex >= records.Count)
            {
                return new List<DrawRecord>();
            }
            // Returns a new list of the tail. Example: with 5 records and drawIndex 2, it holds
            // items 2..4 (3 records), all older than item 1.
            return records.GetRange(drawIndex, records.Count - drawIndex);
        }

        /// <returns>本期是否触发循环初始化(开启新一轮)。</returns>
        private bool ProcessOneDynamicDraw(List<DrawRecord> records, int drawIndex, string lotteryCode)
        {
            // An invalid index or a blank draw number returns false and changes no state,
            // including the cycle count and the last processed draw.
            if (records == null || drawIndex < 0 || drawIndex >= records.Count)
            {
                return false;
            }
            string draw = records[drawIndex].DrawNumber ?? "";
            if (string.IsNullOrEmpty(draw))
            {
                return false;
            }

            EnsureDynamicSharedSchemeOrder();
            int[] beforeArr = GetDynamicBeforeSettings();
            int[] afterArr = GetDynamicAfterSettings();
            int hitCount = 0;
            int trackCount = 0;
            List<string> rowChanges = new List<string>();
            List<BetPositionRecord> betRecords = null;
            // Bet records are collected only when the store exists and holds nothing for this
            // lottery and draw, so a replayed draw is not saved twice.
            if (_betRecordStore != null && !_betRecordStore.HasDraw(lotteryCode, draw))
            {
                betRecords = new List<BetPositionRecord>(10);
            }
            // Each row below is first realigned to the shared order, then judged on its ball at
            // this draw.
            string profileName = CurrentProfile()?.Name ?? "";

            foreach (StatsRowUi row in EnumerateDynamicFunctionRows())
            {
                EnsureDynamicSchemeOrder(row);
                row.DynamicSchemeOrder = CloneDynamicSchemeOrder(_dynamicSharedSchemeOrder);
                ClampDynamicMissStreak(row);

                int position = ResolveDynamicRowPosition(row, lotteryCode);
                int latestBall = GetBallAtPosition(records, drawIndex, position, lotteryCode);
                // A row whose ball cannot be read at this draw is skipped entirely and keeps its
                // old center.
                if (latestBall <= 0)
                {
                    continue;
                }
                // The tier is captured before any update. The bet record and its window describe
                // the state the bet was placed in.
                int tierAtStart = row.DynamicMissStreak;
                // Only rows with a previous center are judged and counted. A row's first draw just
                // seeds its center at the bottom of the loop.
                if (row.DynamicLastCenter > 0)
                {
                    trackCount++;
                    // listHistory is built from draws older than this one. When this is the oldest
                    // record, the whole list is passed instead.
                    List<DrawRecord> listHistory = GetListHistoryBeforeDraw(draw, drawIndex + 1 < records.Count
                        ? SliceRecordsFromDraw(records, drawIndex + 1)
                        : records);
                    string betEightCodes = ResolveBetEightCodesForRow(
                        row,
                        position,
                        row.DynamicLastCenter,
                        tierAtStart,
                        row.DynamicSchemeOrder,
                        beforeArr,
                        afterArr,
                        lotteryCode,
                        listHistory);
                    // The row's miss streak still equals tierAtStart at this call, because the
                    // streak is updated only after the hit result.
                    bool hit = EvaluateDynamicRowHit(row, position, latestBall, row.DynamicLastCenter, drawIndex, records, lotteryCode, beforeArr, afterArr, betEightCodes);
                    if (hit)
                    {
                        hitCount++;
                        // A hit resets the tier to 0 only when continue-on-hit is on; otherwise
                        // the tier stays.
                        if (GetDynamicContinueOnHit())
                        {
                            row.DynamicMissStreak = 0;
                        }
                    }
                    else if (GetDynamicContinueOnMiss())
                    {
                        if (tierAtStart >= 2 && GetDynamicResetOnTopTierMiss())
                        {
                            row.DynamicMissStreak = 0;
                        }
                        else
                        {
                            row.DynamicMissStreak = Math.Min(2, row.DynamicMissStreak + 1);
                        }
                    }
                    if (betRecords != null)
                    {
                        int effBefore;
                        int effAfter;
                        // The window is recomputed from tierAtStart, not the updated streak, so
                        // SchemeWindow shows the window in force for this bet.
                        StatsAnalysis.GetDynamicNumberWindowByOrder(
                            tierAtStart,
                            row.DynamicSchemeOrder,
                            beforeArr,
                            afterArr,
                            out effBefore,
                            out effAfter);
                        // Round is the 1-based starting tier. RoundAfter and TierAfterName come
                        // from the post-update streak.
                        betRecords.Add(new BetPositionRecord
                        {
                            Timestamp = DateTime.Now.ToString("o"),
                            ProfileName = profileName,
                            LotteryCode = lotteryCode ?? "",
                            DrawNumber = draw,
                            Position = position,
                            EightCodes = betEightCodes ?? "",
                            CenterBall = row.DynamicLastCenter,
                            ActualBall = latestBall,
                            Hit = hit,
                            Round = tierAtStart + 1,
                            TierName = FormatDynamicTierName(tierAtStart),
                            RoundAfter = BetPositionRecord.ComputeNextRound(hit, row.DynamicMissStreak),
                            TierAfterName = FormatDynamicTierName(row.DynamicMissStreak),
                            SchemeWindow = "前" + effBefore.ToString() + "后" + effAfter.ToString()
                        });
                    }
                    // Log lines are added only for rows whose tier actually changed. The top-tier
                    // wrap gets its own wording.
                    if (tierAtStart != row.DynamicMissStreak)
                    {
                        if (!hit && tierAtStart >= 2 && row.DynamicMissStreak == 0 && GetDynamicResetOnTopTierMiss())
                        {
                            rowChanges.Add("第" + position.ToString() + "名 未中2→初始(顶档绕回)");
                        }
                        else
                        {
                            rowChanges.Add("第" + position.ToString() + "名 " + FormatDynamicTierName(tierAtStart) + "→" + FormatDynamicTierName(row.DynamicMissStreak));
                        }
                        // After a change into tier 1 or 2 with tier boost on, the best scheme is
                        // picked on the draws before this one. Here its number is only appended to
                        // the last log line.
                        if (row.DynamicMissStreak >= 1 && GetDynamicTierBoost())
                        {
                            int boosted = StatsAnalysis.PickBestSchemeForTierBoost(
                                SliceRecordsFromDraw(records, drawIndex + 1),
                                position,
                                beforeArr,
                                afterArr,
                                GetDynamicSchemeEvalPeriods(),
                                lotteryCode);
                            // Streak 1 is labelled round 2 and streak 2 round 3, matching the
                            // 1-based Round above.
                            string boostLabel = row.DynamicMissStreak == 1 ? "第2轮" : "第3轮";
                            rowChanges[rowChanges.Count - 1] += " [" + boostLabel + "加强←方" + boosted.ToString() + "]";
                        }
                    }
                }
                // This draw's ball becomes the center for judging the next draw. This applies to
                // every row with a readable ball, whether or not it was judged.
                row.DynamicLastCenter = latestBall;
                row.DynamicLastProcessedDraw = draw;
            }

            // Shared hit/track counts, the log and the bet batch change only when at least one row
            // was judged. Otherwise the previous counts remain.
            if (trackCount > 0)
            {
                _dynamicSharedLastHitCount = hitCount;
                _dynamicSharedLastTrackCount = trackCount;
                AppendDynamicLog("期" + draw + " 判中 " + hitCount.ToString() + "/" + trackCount.ToString());
                if (rowChanges.Count > 0)
                {
                    AppendDynamicLog(string.Join("  ", rowChanges));
                }
                if (betRecords != null && betRecords.Count > 0)
                {
                    _betRecordStore?.SaveDrawBatch(lotteryCode, draw, betRecords);
                }
            }

            // The sticky list's live-miss state is updated on every processed draw, even when the
            // counts are 0/0.
            UpdateListStickyLiveMiss(hitCount, trackCount, lotteryCode);

            // The re-rank test sees the cycle count and last draw from before this draw. firstRank
            // is therefore true only when no draw had been processed before.
            bool cycleReset = ShouldReRankDynamicSchemes(_dynamicSharedCycleCount, _dynamicSharedLastProcessedDraw);
            TryReplaceListStickyIfNeeded(lotteryCode);
            if (cycleReset)
            {
                _dynamicAiRankEpoch++;
                _dynamicLastAiRankResult = null;
                ClearDynamicAiPositionCodes();
                bool firstRank = string.IsNullOrEmpty(_dynamicSharedLastProcessedDraw);
                // Unlike the judging history, this slice starts at drawIndex, so the ranking
                // includes the draw just judged.
                List<DrawRecord> subRecords = SliceRecordsFromDraw(records, drawIndex);
                ApplyLocalDynamicSchemeRank(subRecords, lotteryCode, firstRank);
                // On a reset the count is set to 0 and then incremented, so the reset draw starts
                // the new cycle at 1. Other draws add one each.
                _dynamicSharedCycleCount = 0;
            }
            _dynamicSharedCycleCount++;

            // The last processed draw is updated last, because the checks above must see the
            // previous value.
            _dynamicSharedLastProcessedDraw = draw;
            // The tier-change text is kept for AppendDynamicDecisionHistory, which the caller runs
            // right after this method.
            _dynamicLastTierChangesForLog = rowChanges != null && rowChanges.Count > 0
                ? string.Join("; ", rowChanges)
                : "";
            return cycleReset;
        }

        /// <summary>
        /// Appends one decision record with the current shared state. It does nothing when no
        /// history store exists. The arena fields stay empty or 0 unless the arena is enabled and
        /// has a best result.
        /// </summary>
        private void AppendDynamicDecisionHistory(string draw, string lotteryCode, int hitCount, int trackCount, bool cycleReset)
        {
            if (_dynamicDecisionHistory == null)
            {
                return;
            }
            ProfileConfig profile = CurrentProfile();
            string arenaGlobal = "";
            int arenaScore = 0;
            int arenaMax = 0;
            if (GetDynamicArenaEnabled() && _arenaRankResult != null && _arenaRankResult.Best != null)
            {
                arenaGlobal = _arenaRankResult.Best.Name ?? "";
                arenaScore = _arenaRankResult.Best.WeightedScore;
                arenaMax = _arenaRankResult.Best.MaxScore;
            }
            _dynamicDecisionHistory.Append(new DynamicDecisionRecord
            {
                Timestamp = DateTime.Now.ToString("o"),
                ProfileName = profile?.Name ?? "",
                LotteryCode = lotteryCode ?? (profile?.LotteryCode ?? ""),
                DrawNumber = draw,
                HitCount = hitCount,
                TrackCount = trackCount,
                CycleCount = _dynamicSharedCycleCount,
                CycleMax = GetDynamicSchemeRunPeriods(),
                CycleReset = cycleReset,
                SchemeOrder = CloneDynamicSchemeOrder(_dynamicSharedSchemeOrder),
                HitCounts = CloneDynamicHitCounts(_dynamicSharedHitCounts),
                ArenaGlobal = arenaGlobal,
                ArenaScore = arenaScore,
                ArenaMaxScore = arenaMax,
                AiEnabled = ShouldRunDynamicAiPredictions(),
                ListSticky = GetDynamicListSchemeStickEnabled() && _listStickySchemeKind.HasValue
                    ? SchemeArena.GetSchemeName(_listStickySchemeKind.Value) + " ·连非10/10 " + _listStickyConsecutiveMiss.ToString() + "/" + SchemeListStick.ConsecutiveMissToReplace.ToString()
                    : "",
                ListStickyConsecutiveMiss = _listStickyConsecutiveMiss,
                TierChanges = _dynamicLastTierChangesForLog ?? ""
            });
        }

        /// <summary>
        /// Chooses the codes a hit is judged against, in priority order. First the bet's own 8-code
        /// string, then this position's 8-code AI codes when AI controls all, then arena or local
        /// 8-code codes, and finally the tier's show set around centerBall. Any code string whose
        /// length is not exactly 8 is ignored.
        /// </summary>
        private bool EvaluateDynamicRowHit(StatsRowUi row, int position, int latestBall, int centerBall, int drawIndex, List<DrawRecord> records, string lotteryCode, int[] beforeArr, int[] afterArr, string betEightCodes = null)
        {
            if (!string.IsNullOrEmpty(betEightCodes) && betEightCodes.Length == 8)
            {
                return StatsAnalysis.IsBallInEightCodeString(latestBall, betEightCodes, lotteryCode);
            }
            string aiCodes;
            if (GetDynamicAiControlAll() && _dynamicAiPositionCodes.TryGetValue(position, out aiCodes) && aiCodes.Length == 8)
            {
                return StatsAnalysis.IsBallInEightCodeString(latestBall, aiCodes, lotteryCode);
            }
            // drawIndex is used without a bounds check. ProcessOneDynamicDraw has already
            // validated it.
            string draw = records[drawIndex].DrawNumber ?? "";
            List<DrawRecord> listHistory = GetListHistoryBeforeDraw(draw, drawIndex + 1 < records.Count
                ? SliceRecordsFromDraw(records, drawIndex + 1)
                : records);
            string codes = GetArenaOrLocalCodesForPosition(position, centerBall, row.DynamicMissStreak, row.DynamicSchemeOrder, beforeArr, afterArr, lotteryCode, listHistory);
            if (!string.IsNullOrEmpty(codes) && codes.Length == 8)
            {
                return StatsAnalysis.IsBallInEightCodeString(latestBall, codes, lotteryCode);
            }
            return IsInDynamicShowSetForTier(latestBall, centerBall, row.DynamicMissStreak, row.DynamicSchemeOrder, beforeArr, afterArr, lotteryCode);
        }

        /// <summary>
        /// With both continue-on-miss and continue-on-hit off, ProcessOneDynamicDraw never changes
        /// a tier. In that case this turns on continue-on-miss, ticks its box, saves and logs.
        /// </summary>
        private void EnsureDynamicProgressionEnabled()
        {
            if (_appSettings != null
                && !_appSettings.DynamicContinueOnMiss
                && !_appSettings.DynamicContinueOnHit)
            {
                _appSettings.DynamicContinueOnMiss = true;
                if (_positionSection != null && _positionSection.DynamicContinueOnMissBox != null)
                {
                    _positionSection.DynamicContinueOnMissBox.Checked = true;
                }
                SaveSettings();
                AppendDynamicLog("已自动开启「不中后递进」（原双关时档位永不变化，易导致连续未中）");
            }
        }

        /// <summary>
        /// AI predictions run only when AI-control-all is on and an API key is configured.
        /// </summary>
        private bool ShouldRunDynamicAiPredictions()
        {
            return GetDynamicAiControlAll() && IsSmartAiApiKeyConfigured();
        }

        /// <summary>
        /// 本地递进链评选：按加权近期得分重新评选方案递进顺序，并同步刷新竞技场排名。
        /// </summary>
        private void ApplyLocalDynamicSchemeRank(List<DrawRecord> records, string lotteryCode, bool isFirstRank)
        {
            // Re-ranks the scheme order for all positions and fills a fresh 8-element hit-count
            // array. It records the result as the last local order and then reruns the arena
            // ranking.
            int[] beforeArr = GetDynamicBeforeSettings();
            int[] afterArr = GetDynamicAfterSettings();

            // 「列表方案」粘性:开启且列表足够时,尚无黏定方案则后台评选。
            List<DrawRecord> contextRecords = GetDrawListForSchemeStick();
            // Sticky mode applies only when enabled and the list holds at least MinDrawListCount
            // draws.
            bool stickyApplied = GetDynamicListSchemeStickEnabled()
                && contextRecords != null
                && contextRecords.Count >= SchemeListStick.MinDrawListCount;
            // A pick is scheduled only when no sticky scheme is set and none is running. This call
            // then continues with whatever sticky kind is currently set.
            if (stickyApplied
                && !_listStickySchemeKind.HasValue
                && !_listStickyPickRunning)
            {
                string label = isFirstRank ? "首次列表评选" : "循环重置列表评选";
                ScheduleListStickyPick(label, null);

            }

            // The hit counts are replaced before ranking. The ranking call receives this array
            // together with the order it returns.
            _dynamicSharedHitCounts = new int[8];
            if (stickyApplied
                && _listStickySchemeKind.HasValue
                && _listStickySchemeKind.Value == SchemeArena.SchemeKind.DynamicCapture)
            {
                // 黏住动态捕捉方案时,改用【列表方案池】自己的近期得分做方案递排。
                int poolWindow = Math.Max(1, Math.Min(GetDynamicSchemeEvalPeriods(), contextRecords.Count - 1));
                _dynamicSharedSchemeOrder = StatsAnalysis.RankDynamicSchemesAllPositions(
                    contextRecords,
                    beforeArr,
                    afterArr,
                    poolWindow,
                    lotteryCode,
                    _dynamicSharedHitCounts,
                    GetDynamicContinueOnMiss(),
                    GetDynamicContinueOnHit());
                // The sticky ranking's order is also kept in _listStickyDynamicOrder, which
                // SaveDynamicRuntimeState persists.
                _listStickyDynamicOrder = CloneDynamicSchemeOrder(_dynamicSharedSchemeOrder);
            }
            else
            {
                _dynamicSharedSchemeOrder = StatsAnalysis.RankDynamicSchemesAllPositions(
                    records,
                    beforeArr,
                    afterArr,
                    GetDynamicSchemeEvalPeriods(),
                    lotteryCode,
                    _dynamicSharedHitCounts,
                    GetDynamicContinueOnMiss(),
                    GetDynamicContinueOnHit());
            }
            _dynamicLastLocalSchemeOrder = CloneDynamicSchemeOrder(_dynamicSharedSchemeOrder);
            _dynamicLastLocalHitCounts = CloneDynamicHitCounts(_dynamicSharedHitCounts);
            string stickBrief = FormatListStickyBrief();
            if (!string.IsNullOrEmpty(stickBrief))
            {
                AppendDynamicLog(stickBrief);
            }
            string rankLabel = isFirstRank ? "首次本地递进链评选(加权+分档)" : ("满" + GetDynamicSchemeRunPeriods().ToString() + "期本地递进链评选(加权+分档)");
            AppendDynamicLog(rankLabel + " → " + FormatDynamicSchemeOrderBrief(_dynamicSharedSchemeOrder, beforeArr, afterArr, _dynamicSharedHitCounts, lotteryCode));
            // The arena uses the sticky list when sticky mode applies and that list has at least 2
            // draws; otherwise it uses the given records.
            List<DrawRecord> arenaRecords = stickyApplied && contextRecords.Count >= 2
                ? contextRecords
                : records;
            RunSchemeArenaRank(arenaRecords, lotteryCode, true);
        }

        /// <summary>
        /// Re-ranks locally from the current query records outside the cycle reset, logging reason
        /// when no records exist. Afterwards it pushes the state to rows, redraws the map label,
        /// saves and refreshes the feedback panel.
        /// </summary>
        private void ApplyLocalDynamicSchemeRankFallback(string reason)
        {
            List<DrawRecord> records = GetStatsQueryRecords();
            string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
            if (records == null || records.Count == 0)
            {
                AppendDynamicLog(reason + "，本地递进链评选跳过（无开奖数据）");
                return;
            }
            ApplyLocalDynamicSchemeRank(records, lotteryCode, false);
            ApplySharedSchemeStateToAllRows();
            int[] beforeArr = GetDynamicBeforeSettings();
            int[] afterArr = GetDynamicAfterSettings();
            UpdateDynamicSchemeMapLabel(_dynamicSharedSchemeOrder, beforeArr, afterArr, _dynamicSharedHitCounts, _dynamicSharedCycleCount);
            SaveDynamicRuntimeState();
            RefreshDynamicFeedbackPanel();
        }

        /// <summary>
        /// Restores the saved shared state for the current profile's lottery. It needs both a store
        /// and a non-empty lottery code.
        /// </summary>
        private void TryRestoreDynamicRuntimeState()
        {
            if (_dynamicRuntimeStore == null)
            {
                return;
            }
            string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
            if (string.IsNullOrEmpty(lotteryCode))
            {
                return;
            }
            DynamicRuntimeSnapshot snapshot = _dynamicRuntimeStore.Load(lotteryCode);
            if (snapshot == null)
            {
                // With no per-lottery file, older state held in settings is migrated. That
                // migration may also return null.
                snapshot = TryMigrateRuntimeSnapshotFromSettings(lotteryCode);
            }
            ApplyDynamicRuntimeSnapshot(snapshot);
            // The active lottery code is recorded so SaveDynamicRuntimeState writes back under the
            // same code.
            _activeDynamicLotteryCode = lotteryCode;
        }

        private DynamicRuntimeSnapshot TryMigrateRuntimeSnapshotFromSettings(string lotteryCode)
        {
            // Migration happens only when the settings hold a valid scheme order; otherwise null
            // is returned.
            if (_appSettings == null || !StatsAnalysis.IsValidDynamicSchemeOrder(_appSettings.DynamicRuntimeSchemeOrder))
            {
                return null;
            }
            // Missing settings arrays default to 10 zero miss streaks and 8 zero hit counts.
            DynamicRuntimeSnapshot migrated = new DynamicRuntimeSnapshot
            {
                LotteryCode = lotteryCode,
                SchemeOrder = CloneDynamicSchemeOrder(_appSettings.DynamicRuntimeSchemeOrder),
                CycleCount = _appSettings.DynamicRuntimeCycleCount,
                LastDraw = _appSettings.DynamicRuntimeLastDraw ?? "",
                MissStreaks = _appSettings.DynamicRuntimeMissStreaks != null ? (int[])_appSettings.DynamicRuntimeMissStreaks.Clone() : new int[10],
                HitCounts = _appSettings.DynamicRuntimeHitCounts != null ? CloneDynamicHitCounts(_appSettings.DynamicRuntimeHitCounts) : new int[8]
            };
            // The migrated snapshot is saved at once, so the next Load finds the file.
            _dynamicRuntimeStore.Save(migrated);
            AppendDynamicLog("已从 settings 迁移动态状态 → data/dynamic_runtime_" + lotteryCode + ".json");
            return migrated;
        }

        /// <summary>
        /// Loads a snapshot into the shared fields and rows. A null snapshot clears the last
        /// processed draw, so the next advance starts from the newest draw only.
        /// </summary>
        private void ApplyDynamicRuntimeSnapshot(DynamicRuntimeSnapshot snapshot)
        {
            if (snapshot == null)
            {
                _dynamicSharedLastProcessedDraw = "";
                EnsureDynamicSharedSchemeOrder();
                return;
            }
            if (StatsAnalysis.IsValidDynamicSchemeOrder(snapshot.SchemeOrder))
            {
                _dynamicSharedSchemeOrder = CloneDynamicSchemeOrder(snapshot.SchemeOrder);
            }
            else
            {
                EnsureDynamicSharedSchemeOrder();
            }
            // Hit counts are taken only when at least 8 are stored.
            if (snapshot.HitCounts != null && snapshot.HitCounts.Length >= 8)
            {
                _dynamicSharedHitCounts = CloneDynamicHitCounts(snapshot.HitCounts);
                _dynamicLastLocalHitCounts = CloneDynamicHitCounts(snapshot.HitCounts);
            }
            ApplyListStickyFromSnapshot(snapshot);
            // A zero cycle count or an empty last draw leaves the in-memory values unchanged.
            if (snapshot.CycleCount > 0)
            {
                _dynamicSharedCycleCount = snapshot.CycleCount;
            }
            if (!string.IsNullOrEmpty(snapshot.LastDraw))
            {
                _dynamicSharedLastProcessedDraw = snapshot.LastDraw;
            }
            int[] missStreaks = snapshot.MissStreaks;
            // Streaks are stored by position − 1 and clamped to 0..2. Example: a stored 5 for
            // position 3 becomes tier 2 on that row.
            if (missStreaks != null && missStreaks.Length > 0)
            {
                string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
                foreach (StatsRowUi row in EnumerateDynamicFunctionRows())
                {
                    int position = ResolveDynamicRowPosition(row, lotteryCode);
                    if (position >= 1 && position <= missStreaks.Length)
                    {
                        row.DynamicMissStreak = Math.Max(0, Math.Min(2, missStreaks[position - 1]));
                    }
                }
            }
            ApplySharedSchemeStateToAllRows();
            int[] beforeArr = GetDynamicBeforeSettings();
            int[] afterArr = GetDynamicAfterSettings();
            UpdateDynamicSchemeMapLabel(_dynamicSharedSchemeOrder, beforeArr, afterArr, _dynamicSharedHitCounts, _dynamicSharedCycleCount);
            if (snapshot.CycleCount > 0 || !string.IsNullOrEmpty(snapshot.LastDraw))
            {
                AppendDynamicLog("已恢复循环状态 第" + Math.Max(1, _dynamicSharedCycleCount).ToString() + "/" + GetDynamicSchemeRunPeriods().ToString() + "期");
            }
            // The arena ranking is rerun on the current query records after every restore.
            RunSchemeArenaRank(GetStatsQueryRecords(), CurrentProfile()?.LotteryCode ?? "", true);
        }

        /// <summary>
        /// Reloads miss streaks from the saved file. It applies them only when the file's last draw
        /// matches the in-memory last draw exactly (ordinal), so a file from another point in time
        /// is ignored.
        /// </summary>
        private void SyncMissStreaksFromRuntimeStore(string lotteryCode)
        {
            if (_dynamicRuntimeStore == null || string.IsNullOrEmpty(_dynamicSharedLastProcessedDraw))
            {
                return;
            }
            DynamicRuntimeSnapshot fileSnapshot = _dynamicRuntimeStore.Load(lotteryCode);
            if (fileSnapshot == null
                || fileSnapshot.MissStreaks == null
                || fileSnapshot.MissStreaks.Length == 0
                || !string.Equals(fileSnapshot.LastDraw ?? "", _dynamicSharedLastProcessedDraw, StringComparison.Ordinal))
            {
                return;
            }
            foreach (StatsRowUi row in EnumerateDynamicFunctionRows())
            {
                int position = ResolveDynamicRowPosition(row, lotteryCode);
                if (position >= 1 && position <= fileSnapshot.MissStreaks.Length)
                {
                    row.DynamicMissStreak = Math.Max(0, Math.Min(2, fileSnapshot.MissStreaks[position - 1]));
                }
            }
        }

        /// <summary>
        /// Saves the shared state and each row's miss streak under the active lottery code, falling
        /// back to the profile's code. It does nothing without a store or a code.
        /// </summary>
        private void SaveDynamicRuntimeState()
        {
            if (_dynamicRuntimeStore == null)
            {
                return;
            }
            string lotteryCode = string.IsNullOrEmpty(_activeDynamicLotteryCode)
                ? CurrentProfile()?.LotteryCode ?? ""
                : _activeDynamicLotteryCode;
            if (string.IsNullOrEmpty(lotteryCode))
            {
                return;
            }
            EnsureDynamicSharedSchemeOrder();
            // Streaks go into a 10-slot array by position − 1. Positions outside 1..10 are
            // dropped, and slots with no row stay 0.
            int[] missStreaks = new int[10];
            foreach (StatsRowUi row in EnumerateDynamicFunctionRows())
            {
                int position = ResolveDynamicRowPosition(row, lotteryCode);
                if (position >= 1 && position <= missStreaks.Length)
                {
                    missStreaks[position - 1] = row.DynamicMissStreak;
                }
            }
            _dynamicRuntimeStore.Save(new DynamicRuntimeSnapshot
            {
                LotteryCode = lotteryCode,
                SchemeOrder = CloneDynamicSchemeOrder(_dynamicSharedSchemeOrder),
                CycleCount = _dynamicSharedCycleCount,
                LastDraw = _dynamicSharedLastProcessedDraw ?? "",
                MissStreaks = missStreaks,
                HitCounts = _dynamicSharedHitCounts != null ? CloneDynamicHitCounts(_dynamicSharedHitCounts) : new int[8],
                ListStickyKind = _listStickySchemeKind.HasValue ? (int)_listStickySchemeKind.Value : -1,
                ListStickyDynamicOrder = _listStickyDynamicOrder != null ? CloneDynamicSchemeOrder(_listStickyDynamicOrder) : null,
                ListStickyFullHitCount = _listStickyFullHitCount,
                ListStickyHit9PlusCount = _listStickyHit9PlusCount,
                ListStickyHit8PlusCount = _listStickyHit8PlusCount,
                ListStickyConsecutiveMiss = _listStickyConsecutiveMiss
            });
            _activeDynamicLotteryCode = lotteryCode;
        }

        /// <summary>
        /// Starts an AI scheme ranking unless AI predictions are off or a ranking is already
        /// running.
        /// </summary>
        private void TryStartDynamicAiAutoRank(bool onCycleReset)
        {
            if (!ShouldRunDynamicAiPredictions() || _dynamicAiRanking)
            {
                return;
            }
            StartDynamicAiSchemeRank(true, false);
        }

        /// <summary>
        /// Clears the per-position AI codes and their draw key. EvaluateDynamicRowHit then falls
        /// back to arena, local or show-set codes.
        /// </summary>
        private void ClearDynamicAiPositionCodes()
        {
            _dynamicAiPositionCodes.Clear();
            _dynamicAiCodesDrawKey = "";
        }
    }
}
