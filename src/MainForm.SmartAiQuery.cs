/*
 * Drives an AI prediction feature on the main form, which works in position mode or in number
 * mode. The combo handlers write the chosen model or mode into settings and save it. They then
 * empty `_smartAiCache`, reset the request queue and restart prediction when an AI-like query is
 * showing. Grid rows map to a 1-based position or ball number and an issue count, and these feed
 * pipe-joined cache keys that end with the newest draw number. Row updaters look those keys up and
 * paint either a cached result or a placeholder. The collectors queue up to ten uncached keys that
 * are not already in flight, using the same keys. A capture-only round adds a deadline timer, a
 * final tally and retries of missing positions.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

using System.Drawing.Drawing2D;
using System.Windows.Automation;

namespace LotteryMonitor
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// A Doubao entry needs an endpoint model. If the prompt is declined, the handler reverts
        /// to entry 0 and returns before anything is saved.
        /// </summary>
        private void OnSmartAiModelComboChanged(StatsSectionUi section)
        {
            // The internal-change flag is set during the revert below, so the programmatic
            // `SelectedIndex` assignment does not re-enter this handler. An index of -1 means
            // nothing is selected.
            if (_smartAiModelComboInternalChange || section?.SmartAiModelCombo == null || section.SmartAiModelCombo.SelectedIndex < 0) return;
            // Creates settings when none exist, so the apply and save steps below have an object
            // to write into.
            if (_appSettings == null) _appSettings = new AppSettings();
            int newIndex = section.SmartAiModelCombo.SelectedIndex;
            ApplySmartAiModelComboIndex(newIndex);
            // Because of the short-circuit order, the prompt appears only for a Doubao entry whose
            // current model is not yet an endpoint model. A false result from the prompt takes the
            // revert branch.
            if (IsDoubaoComboIndex(newIndex) && !IsDoubaoEndpointModel(GetSmartAiModel()) && !PromptDoubaoEndpointModel(IsDoubaoProComboIndex(newIndex)))
            {
                // Settings and combo are both reset to entry 0 under the flag. Nothing is saved
                // and the cache is left untouched on this path.
                _smartAiModelComboInternalChange = true;
                try { ApplySmartAiModelComboIndex(0); section.SmartAiModelCombo.SelectedIndex = 0; }
                finally { _smartAiModelComboInternalChange = false; }
                return;
            }
            // The new model is saved before the cache is emptied and the queue is reset with a
            // generation increment. Results and in-flight keys from the previous model are
            // dropped.
            SaveSettings();
            _smartAiCache.Clear();
            ResetSmartAiPredictQueue(true);
            // This is a second check after saving. If there is still no endpoint model, a warning
            // status is shown and no prediction starts.
            if (IsDoubaoComboIndex(newIndex) && !IsDoubaoEndpointModel(GetSmartAiModel()))
            {
                SetSmartAiKeyStatus("需填接入点", Color.FromArgb(180, 110, 0));
                if (_statusLabel != null) _statusLabel.Text = (IsDoubaoProComboIndex(newIndex) ? "豆包 Pro" : "豆包 Lite") + " 需填写 ep- 接入点";
                return;
            }
            // Without an API key the method stops here and the status text is left as it was.
            if (!IsSmartAiApiKeyConfigured()) return;
            if (!_smartAiPredictEnabled)
            {
                SetSmartAiKeyStatus("已停止", Color.FromArgb(120, 125, 135));
                SyncSmartAiPredictControlStates();
                return;
            }
            // Prediction restarts only when the function query combo shows an AI-like query.
            // Otherwise the switch is only reported.
            if (IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                SetSmartAiKeyStatus("切换推演", Color.FromArgb(0, 70, 160));
                if (_statusLabel != null) _statusLabel.Text = "已切换为 " + GetSmartAiPlatformLabel() + "，正在重新优化...";
                EnsureSmartAiParallelPredict();
                return;
            }
            if (_statusLabel != null)
                _statusLabel.Text = "AI模型已切换为 " + GetSmartAiPlatformLabel();
        }

        /// <summary>
        /// The mode is normalized and compared without regard to case. Anything other than
        /// "number", including missing settings, counts as position mode, so the next method is its
        /// exact complement.
        /// </summary>
        private bool IsSmartAiNumberQueryMode()
        {
            return string.Equals(SmartAiClient.NormalizeQueryMode(_appSettings?.SmartAiQueryMode), "number", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSmartAiPositionQueryMode()
        {
            return !IsSmartAiNumberQueryMode();
        }

        /// <summary>
        /// This constant strategy is part of every number-mode cache key and is passed to the local
        /// number predictor during prefill.
        /// </summary>
        private string GetSmartAiNumberStrategy()
        {
            return "follow";
        }

        /// <summary>
        /// Only non-blank trimmed text is stored, per row index. A blank box leaves the earlier
        /// backup in place so it can still be restored.
        /// </summary>
        private void BackupSmartAiNumberBoxValue(StatsRowUi row)
        {
            if (row?.NumberBox == null) return;
            string text = (row.NumberBox.Text ?? "").Trim();
            if (text.Length > 0) _smartAiNumberBoxBackup[row.RowIndex] = text;
        }

        /// <summary>
        /// The text is written only when it differs from the backup, so an unchanged box is not
        /// reassigned.
        /// </summary>
        private void RestoreSmartAiNumberBoxValue(StatsRowUi row)
        {
            if (row?.NumberBox == null) return;
            if (_smartAiNumberBoxBackup.TryGetValue(row.RowIndex, out string backup) && !string.IsNullOrWhiteSpace(backup))
            {
                if (row.NumberBox.Text != backup) row.NumberBox.Text = backup;
            }
        }

        /// <summary>
        /// Combo index 1 means number mode and index 0 means position mode.
        /// </summary>
        private int ResolveSmartAiQueryModeComboIndex()
        {
            return IsSmartAiNumberQueryMode() ? 1 : 0;
        }

        /// <summary>
        /// Any index other than 1 is stored as "position". Nothing is stored when settings are
        /// null.
        /// </summary>
        private void ApplySmartAiQueryModeComboIndex(int index)
        {
            if (_appSettings != null) _appSettings.SmartAiQueryMode = index == 1 ? "number" : "position";
        }

        /// <summary>
        /// The selection is set under the internal-change flag so that
        /// `OnSmartAiQueryModeComboChanged` ignores it. It returns early when the combo already
        /// matches.
        /// </summary>
        private void SyncSmartAiQueryModeComboSelection(StatsSectionUi section)
        {
            if (section?.SmartAiQueryModeCombo == null) return;
            int idx = ResolveSmartAiQueryModeComboIndex();
            if (section.SmartAiQueryModeCombo.SelectedIndex == idx) return;
            _smartAiQueryModeComboInternalChange = true;
            try { section.SmartAiQueryModeCombo.SelectedIndex = idx; }
            finally { _smartAiQueryModeComboInternalChange = false; }
        }

        /// <summary>
        /// The sequence is save, empty the cache, reset the queue, then re-layout the position
        /// section's controls. Rows are refreshed, and prediction restarts only when enabled, if an
        /// AI-like query is active.
        /// </summary>
        private void OnSmartAiQueryModeComboChanged(StatsSectionUi section)
        {
            if (_smartAiQueryModeComboInternalChange || section?.SmartAiQueryModeCombo == null || section.SmartAiQueryModeCombo.SelectedIndex < 0) return;
            int newIndex = section.SmartAiQueryModeCombo.SelectedIndex;
            ApplySmartAiQueryModeComboIndex(newIndex);
            SaveSettings();
            _smartAiCache.Clear();
            ResetSmartAiPredictQueue(true);
            SyncPositionQueryModeControls(_positionSection);
            SyncFunctionQueryModeLayout(_positionSection);
            ApplySmartAiQueryRowControls(_positionSection);
            if (IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                RefreshSmartAiVisibleRows();
                if (_smartAiPredictEnabled)
                {
                    SetSmartAiKeyStatus("切换模式", Color.FromArgb(0, 70, 160));
                    if (_statusLabel != null) _statusLabel.Text = "已切换为 " + (newIndex == 1 ? "AI号码" : "AI位置") + "，正在重新优化...";
                    EnsureSmartAiParallelPredict();
                }
                else
                {
                    SetSmartAiKeyStatus("已停止", Color.FromArgb(120, 125, 135));
                }
                return;
            }
            if (_statusLabel != null)
                _statusLabel.Text = "AI推演模式已切换为 " + (newIndex == 1 ? "AI号码" : "AI位置");
        }

        /// <summary>
        /// Returns -1 for rows that are not number rows or that have no number box. Otherwise the
        /// box is read against the lottery's ball range.
        /// </summary>
        private int GetSmartAiRowQueryNumber(StatsRowUi row, string lotteryCode)
        {
            if (row == null || row.Mode != StatsRowMode.Number || row.NumberBox == null) return -1;
            int min = StatsAnalysis.MinBallNumber(lotteryCode);
            int max = StatsAnalysis.MaxBallNumber(lotteryCode);
            return ReadIssueText(row.NumberBox, min, min, max);
        }

        /// <summary>
        /// The key format is provider|model|num|strategy|number|issueCount|newestDraw, for example
        /// "P|M|num|follow|3|40|X" where X is `records[0].DrawNumber`. A new first record changes
        /// the key, so results for the previous draw stop matching. An empty or null list leaves
        /// the last segment empty.
        /// </summary>
        private string BuildSmartAiNumberCacheKey(int queryNum, int issueCount, List<DrawRecord> records)
        {
            string newestDraw = records != null && records.Count > 0 ? (records[0].DrawNumber ?? "") : "";
            return GetSmartAiProvider() + "|" + GetSmartAiModel() + "|num|" + GetSmartAiNumberStrategy() + "|" + queryNum + "|" + issueCount + "|" + newestDraw;
        }

        /// <summary>
        /// Number rows read a position from their box within 1..`MaxPosition`, passing RowIndex+1
        /// as well. Function rows in the section's second grid map to RowIndex+1. Every other row,
        /// and null, gives position 1.
        /// </summary>
        private int GetSmartAiRowPosition(StatsRowUi row, string lotteryCode)
        {
            if (row == null) return 1;
            if (row.Mode == StatsRowMode.Number)
                return ReadIssueText(row.NumberBox, row.RowIndex + 1, 1, StatsAnalysis.MaxPosition(lotteryCode));
            if (row.Mode == StatsRowMode.Function && ReferenceEquals(row.Grid, row.Section?.SecondGrid))
                return row.RowIndex + 1;
            return 1;
        }

        /// <summary>
        /// The position key has no "num" or strategy segment. "P|M|3|40|X" and
        /// "P|M|num|follow|3|40|X" therefore differ at the third segment, which keeps the two modes
        /// apart in one cache.
        /// </summary>
        private string BuildSmartAiCacheKey(int position, int issueCount, List<DrawRecord> records)
        {
            string newestDraw = records != null && records.Count > 0 ? (records[0].DrawNumber ?? "") : "";
            return GetSmartAiProvider() + "|" + GetSmartAiModel() + "|" + position + "|" + issueCount + "|" + newestDraw;
        }

        /// <summary>
        /// Does a linear scan of the number query section for a number row with the given index. It
        /// returns null when the section is missing, the index is negative or no row matches.
        /// </summary>
        private StatsRowUi FindNumberQueryRowByIndex(int rowIndex)
        {
            if (_numberQuerySection == null || rowIndex < 0) return null;
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode == StatsRowMode.Number && row.RowIndex == rowIndex) return row;
            }
            return null;
        }

        private int GetSmartAiBottomRowPosition(StatsRowUi row)
        {
            if (row == null) return 1;
            return row.RowIndex + 1;
        }

        /// <summary>
        /// Row index i stands for ball number i+1, and -1 is returned when that number falls
        /// outside the lottery's ball range. For example, with a range of 1 to 10, row 0 gives 1,
        /// while row 10 gives 11 and so -1.
        /// </summary>
        private int GetSmartAiNumberSourceQueryNumber(int rowIndex, string lotteryCode)
        {
            int min = StatsAnalysis.MinBallNumber(lotteryCode);
            int max = StatsAnalysis.MaxBallNumber(lotteryCode);
            int q = rowIndex + 1;
            return q >= min && q <= max ? q : -1;
        }

        private int ResolveSmartAiQueryNumberForRowIndex(int rowIndex, string lotteryCode)
        {
            return GetSmartAiNumberSourceQueryNumber(rowIndex, lotteryCode);
        }

        private StatsRowUi FindSmartAiTopNumberRow(int rowIndex)
        {
            StatsRowUi row = FindNumberQueryRowByIndex(rowIndex);
            return row != null && IsVisibleNumberQueryTopRow(row) ? row : null;
        }

        private int GetSmartAiQueryNumberForBottomRow(StatsRowUi bottomRow, string lotteryCode)
        {
            if (bottomRow == null) return -1;
            return ResolveSmartAiQueryNumberForRowIndex(bottomRow.RowIndex, lotteryCode);
        }

        /// <summary>
        /// Returns the number of stats records, with a floor of 1, so an empty or null list still
        /// gives a positive issue count.
        /// </summary>
        private int GetAiDataHistoryIssueCount()
        {
            int count = GetStatsQueryRecords()?.Count ?? 0;
            return count > 0 ? count : 1;
        }

        /// <summary>
        /// An AI-data query uses the whole history. Numbers outside 1..`SmartAiTopSearchRowCount`
        /// fall back to 40, and any other number reads the count from top row number-1.
        /// </summary>
        private int ResolveSmartAiIssueCountForTopNumber(int topNumber)
        {
            if (IsAiDataQueryComboIndex(GetFunctionQueryComboIndex()))
                return GetAiDataHistoryIssueCount();
            if (topNumber < 1 || topNumber > SmartAiTopSearchRowCount) return 40;
            return ResolveSmartAiIssueCountFromTopRow(topNumber - 1);
        }

        /// <summary>
        /// The checks run in a fixed order: capture-only UI, then AI-data, then an invalid number
        /// (40). Next, a smart-AI query wraps the number onto the top rows. After that comes the
        /// visible top row for number-1, then the second-grid function row with RowIndex+1 equal to
        /// the number. The final fallback is 40.
        /// </summary>
        private int ResolveSmartAiIssueCountForNumber(int queryNumber)
        {
            if (IsDynamicCaptureOnlyUi())
                return GetAiCapturePeriodCount();
            if (IsAiDataQueryComboIndex(GetFunctionQueryComboIndex()))
                return GetAiDataHistoryIssueCount();
            if (queryNumber < 1) return 40;
            if (IsSmartAiQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                // The modulo lets numbers beyond the top rows reuse their settings. For example,
                // with 5 top rows, number 7 gives (7-1)%5 = 1 and so uses top row 1.
                int topRowIndex = (queryNumber - 1) % SmartAiTopSearchRowCount;
                return ResolveSmartAiIssueCountFromTopRow(topRowIndex);
            }
            StatsRowUi topRow = FindSmartAiTopNumberRow(queryNumber - 1);
            if (topRow != null) return ResolveStatsRowIssueCount(topRow, 9);
            if (_positionSection != null)
            {
                foreach (StatsRowUi row in _positionSection.Rows)
                {
                    if (row.Mode != StatsRowMode.Function || !ReferenceEquals(row.Grid, _positionSection.SecondGrid)) continue;
                    if (row.RowIndex + 1 == queryNumber) return ResolveStatsRowIssueCount(row, 9);
                }
            }
            return 40;
        }

        private int ResolveSmartAiIssueCountForNumberRow(int rowIndex)
        {
            return ResolveSmartAiIssueCountForNumber(rowIndex + 1);
        }

        /// <summary>
        /// True only while an AI-like query is active, for either a visible top number row or an
        /// active, position-mapped function row in the second grid.
        /// </summary>
        private bool IsSmartAiDisplayRow(StatsRowUi row)
        {
            if (row == null || !IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex())) return false;
            if (row.Mode == StatsRowMode.Number && IsVisibleNumberQueryTopRow(row))
                return true;
            return IsVisibleSmartAiStatsRow(row);
        }

        /// <summary>
        /// Builds the same kind of key the row updaters look up: the number-mode or position-mode
        /// key, from the 1-based query number and the issue count resolved for that row kind. For
        /// any other row it returns false with a null key.
        /// </summary>
        private bool TryGetSmartAiRowCacheKey(StatsRowUi row, string lotteryCode, List<DrawRecord> records, out string cacheKey)
        {
            cacheKey = null;
            if (row == null || !IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex())) return false;
            if (row.Mode == StatsRowMode.Number && IsVisibleNumberQueryTopRow(row))
            {
                int queryNum = row.RowIndex + 1;
                if (IsSmartAiNumberQueryMode())
                {
                    int issueCount = ResolveSmartAiIssueCountForTopNumber(queryNum);
                    cacheKey = BuildSmartAiNumberCacheKey(queryNum, issueCount, records);
                }
                else
                {
                    int issueCount = ResolveSmartAiIssueCountForTopPosition(queryNum);
                    cacheKey = BuildSmartAiCacheKey(queryNum, issueCount, records);
                }
                return true;
            }
            // Bottom rows qualify only in the section's second grid and only when they are
            // position-mapped and active.
            if (row.Mode == StatsRowMode.Function && ReferenceEquals(row.Grid, row.Section?.SecondGrid)
                && IsActivePositionMappedBottomRow(row, row.Section))
            {
                int queryNum = GetSmartAiBottomRowPosition(row);
                if (IsSmartAiNumberQueryMode())
                {
                    int issueCount = ResolveSmartAiIssueCountForNumber(queryNum);
                    cacheKey = BuildSmartAiNumberCacheKey(queryNum, issueCount, records);
                }
                else
                {
                    int issueCount = ResolveSmartAiIssueCountForPosition(queryNum);
                    cacheKey = BuildSmartAiCacheKey(queryNum, issueCount, records);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops at the first case that applies: no records gives "--", no API key gives a prompt
        /// for the key, and an out-of-range number gives "--". A cache hit is shown through
        /// `ApplySmartAiResult`. A miss shows the in-progress text when prediction is enabled, and
        /// "--" otherwise. Placeholders are followed by a refresh of the sorted numbers box.
        /// </summary>
        private void UpdateSmartAiTopStatsRow(StatsRowUi row, DataGridView grid, List<DrawRecord> records, string lotteryCode)
        {
            if (row == null || grid == null || row.RowIndex < 0 || row.RowIndex >= grid.Rows.Count
                || row.Mode != StatsRowMode.Number || !IsVisibleNumberQueryTopRow(row))
                return;
            // The key is used here only to test that one is set.
            string key = (_appSettings?.SmartAiApiKey ?? "").Trim();
            if (records == null || records.Count == 0)
            {
                ShowSmartAiGridPlaceholder(row, grid, "--");
                UpdateRowSortedNumbersBox(row);
                return;
            }
            if (key.Length == 0)
            {
                ShowSmartAiGridPlaceholder(row, grid, "请填\nAPI密钥");
                UpdateRowSortedNumbersBox(row);
                return;
            }
            int queryNum = row.RowIndex + 1;
            // Number mode checks the query number against the ball range. Position mode below
            // checks it against 1..`MaxPosition`.
            if (IsSmartAiNumberQueryMode())
            {
                int issueCount = ResolveSmartAiIssueCountForTopNumber(queryNum);
                int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
                int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
                if (queryNum < minBall || queryNum > maxBall)
                {
                    ShowSmartAiGridPlaceholder(row, grid, "--");
                    UpdateRowSortedNumbersBox(row);
                    return;
                }
                // This key is built from `GetStatsQueryRecords()`, not from the records argument,
                // whose newest draw supplies the position-mode key below.
                string numKey = BuildSmartAiNumberCacheKey(queryNum, issueCount, GetStatsQueryRecords());
                if (_smartAiCache.TryGetValue(numKey, out SmartAiPredictResult numResult))
                {
                    ApplySmartAiResult(row, grid, numResult);
                    return;
                }
                ShowSmartAiGridPlaceholder(row, grid, _smartAiPredictEnabled ? "AI\n推演中" : "--");
                UpdateRowSortedNumbersBox(row);
                return;
            }
            int maxPosition = StatsAnalysis.MaxPosition(lotteryCode);
            int issueCountPos = ResolveSmartAiIssueCountForTopPosition(queryNum);
            if (queryNum < 1 || queryNum > maxPosition)
            {
                ShowSmartAiGridPlaceholder(row, grid, "--");
                UpdateRowSortedNumbersBox(row);
                return;
            }
            string cacheKey = BuildSmartAiCacheKey(queryNum, issueCountPos, records);
            if (_smartAiCache.TryGetValue(cacheKey, out SmartAiPredictResult result))
            {
                ApplySmartAiResult(row, grid, result);
                return;
            }
            ShowSmartAiGridPlaceholder(row, grid, _smartAiPredictEnabled ? "AI\n推演中" : "--");
            UpdateRowSortedNumbersBox(row);
        }

        /// <summary>
        /// Number rows are always false here, because top rows are handled by
        /// `IsVisibleNumberQueryTopRow`. Only active, position-mapped function rows in the second
        /// grid qualify.
        /// </summary>
        private bool IsVisibleSmartAiStatsRow(StatsRowUi row)
        {
            if (row == null) return false;
            if (row.Mode == StatsRowMode.Number) return false;
            if (row.Mode == StatsRowMode.Function && ReferenceEquals(row.Grid, row.Section?.SecondGrid))
                return IsActivePositionMappedBottomRow(row, row.Section);
            return false;
        }

        /// <summary>
        /// Follows the same sequence as the top-row updater, but for function rows in the second
        /// grid. Issue counts come from the general number or position resolvers rather than the
        /// top-row ones.
        /// </summary>
        private void UpdateSmartAiStatsRow(StatsRowUi row, DataGridView grid, List<DrawRecord> records, string lotteryCode)
        {
            if (row == null || grid == null || row.RowIndex < 0 || row.RowIndex >= grid.Rows.Count
                || row.Mode != StatsRowMode.Function || !ReferenceEquals(row.Grid, row.Section?.SecondGrid))
                return;
            string key = (_appSettings?.SmartAiApiKey ?? "").Trim();
            if (records == null || records.Count == 0)
            {
                ShowSmartAiGridPlaceholder(row, grid, "--");
                UpdateRowSortedNumbersBox(row);
                return;
            }
            if (key.Length == 0)
            {
                ShowSmartAiGridPlaceholder(row, grid, "请填\nAPI密钥");
                UpdateRowSortedNumbersBox(row);
                return;
            }
            int queryNum = GetSmartAiBottomRowPosition(row);
            if (IsSmartAiNumberQueryMode())
            {
                int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
                int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
                int issueCount = ResolveSmartAiIssueCountForNumber(queryNum);
                if (queryNum < minBall || queryNum > maxBall)
                {
                    ShowSmartAiGridPlaceholder(row, grid, "--");
                    UpdateRowSortedNumbersBox(row);
                    return;
                }
                string numKey = BuildSmartAiNumberCacheKey(queryNum, issueCount, GetStatsQueryRecords());
                if (_smartAiCache.TryGetValue(numKey, out SmartAiPredictResult numResult))
                {
                    ApplySmartAiResult(row, grid, numResult);
                    return;
                }
                ShowSmartAiGridPlaceholder(row, grid, _smartAiPredictEnabled ? "AI\n推演中" : "--");
                UpdateRowSortedNumbersBox(row);
                return;
            }
            int maxPosition = StatsAnalysis.MaxPosition(lotteryCode);
            int issueCountPos = ResolveSmartAiIssueCountForPosition(queryNum);
            if (queryNum < 1 || queryNum > maxPosition)
            {
                ShowSmartAiGridPlaceholder(row, grid, "--");
                UpdateRowSortedNumbersBox(row);
                return;
            }
            string cacheKey = BuildSmartAiCacheKey(queryNum, issueCountPos, records);
            if (_smartAiCache.TryGetValue(cacheKey, out SmartAiPredictResult result))
            {
                ApplySmartAiResult(row, grid, result);
                return;
            }
            ShowSmartAiGridPlaceholder(row, grid, _smartAiPredictEnabled ? "AI\n推演中" : "--");
            UpdateRowSortedNumbersBox(row);
        }

        /// <summary>
        /// The posted flag, set under the lock, allows at most one pending `BeginInvoke` at a time.
        /// The callback clears the flag on the UI thread before running
        /// `EnsureSmartAiParallelPredict`, so calls during that run can post again.
        /// </summary>
        private void ScheduleSmartAiParallelPredict()
        {
            if (!_smartAiPredictEnabled) return;
            lock (_smartAiQueueLock)
            {
                if (_smartAiPredictSchedulePosted) return;
                _smartAiPredictSchedulePosted = true;
            }
            try
            {
                BeginInvoke(new Action(() => { _smartAiPredictSchedulePosted = false; EnsureSmartAiParallelPredict(); }));
            }
            catch
            {
                // `BeginInvoke` throws when the form has no window handle. Resetting the flag
                // stops that failure from blocking every later schedule.
                lock (_smartAiQueueLock) _smartAiPredictSchedulePosted = false;
            }
        }

        /// <summary>
        /// An AI-data query uses the full history. A negative index, or a top row that is not
        /// visible, falls back to 40. Otherwise the count comes from that top row.
        /// </summary>
        private int ResolveSmartAiIssueCountFromTopRow(int topRowIndex)
        {
            if (IsAiDataQueryComboIndex(GetFunctionQueryComboIndex()))
                return GetAiDataHistoryIssueCount();
            if (topRowIndex < 0) return 40;
            StatsRowUi top = FindSmartAiTopNumberRow(topRowIndex);
            if (top != null) return ResolveStatsRowIssueCount(top, 9);
            return 40;
        }

        /// <summary>
        /// Converts a 1-based top position into a row index. Positions outside
        /// 1..`SmartAiTopSearchRowCount` give 40.
        /// </summary>
        private int ResolveSmartAiIssueCountForTopPosition(int topPosition)
        {
            if (IsAiDataQueryComboIndex(GetFunctionQueryComboIndex()))
                return GetAiDataHistoryIssueCount();
            if (topPosition < 1 || topPosition > SmartAiTopSearchRowCount) return 40;
            return ResolveSmartAiIssueCountFromTopRow(topPosition - 1);
        }

        /// <summary>
        /// The checks run in order: capture-only UI, AI-data, an invalid position (40), then a
        /// smart-AI query wrapped onto the top rows. Next come the configured position count, the
        /// second-grid function row for the position and a top row whose box holds the position.
        /// The last step is the position count with 40 as its default.
        /// </summary>
        private int ResolveSmartAiIssueCountForPosition(int position)
        {
            if (IsDynamicCaptureOnlyUi())
                return GetAiCapturePeriodCount();
            if (IsAiDataQueryComboIndex(GetFunctionQueryComboIndex()))
                return GetAiDataHistoryIssueCount();
            if (position < 1) return 40;
            if (IsSmartAiQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                int topRowIndex = (position - 1) % SmartAiTopSearchRowCount;
                return ResolveSmartAiIssueCountFromTopRow(topRowIndex);
            }
            // A default of 0 separates "no configured count" from a real one, so the row searches
            // below still run when nothing is configured.
            int queryCount = GetPositionQueryIssueCount(position, 0, 9);
            if (queryCount > 0) return queryCount;
            if (_positionSection != null)
            {
                foreach (StatsRowUi row in _positionSection.Rows)
                {
                    if (row.Mode != StatsRowMode.Function || !ReferenceEquals(row.Grid, _positionSection.SecondGrid)) continue;
                    if (row.RowIndex + 1 == position) return ResolveStatsRowIssueCount(row, 9);
                }
            }
            if (_numberQuerySection != null)
            {
                ProfileConfig p = CurrentProfile();
                int maxPos = StatsAnalysis.MaxPosition(p != null ? p.LotteryCode : "");
                foreach (StatsRowUi row in _numberQuerySection.Rows)
                {
                    if (row.Mode != StatsRowMode.Number || !IsVisibleNumberQueryTopRow(row)) continue;
                    // Top rows keep their position in the number box, so the box value is matched
                    // rather than the row index. For example, a top row at index 0 whose box reads
                    // 3 supplies the count for position 3.
                    if (ReadIssueText(row.NumberBox, row.RowIndex + 1, 1, maxPos) == position) return ResolveStatsRowIssueCount(row, 9);
                }
            }
            return GetPositionQueryIssueCount(position, 40, 9);
        }

        /// <summary>
        /// Covers positions 1 through `MaxPosition`, capped at 10. Keys already cached or in flight
        /// are skipped, so repeated collection does not duplicate requests. The list is empty
        /// without an API key.
        /// </summary>
        private List<SmartAiBatchRequest> CollectSmartAiPositionRequests()
        {
            List<SmartAiBatchRequest> list = new List<SmartAiBatchRequest>();
            if (!IsSmartAiApiKeyConfigured()) return list;
            ProfileConfig p = CurrentProfile();
            int maxPos = StatsAnalysis.MaxPosition(p != null ? p.LotteryCode : "");
            if (maxPos > 10) maxPos = 10;
            for (int pos = 1; pos <= maxPos; pos++)
            {
                // In the capture-only UI the capture period count is used directly, without going
                // through the resolver.
                int issueCount = IsDynamicCaptureOnlyUi() ? GetAiCapturePeriodCount() : ResolveSmartAiIssueCountForPosition(pos);
                string cacheKey = BuildSmartAiCacheKey(pos, issueCount, GetStatsQueryRecords());
                if (!_smartAiCache.ContainsKey(cacheKey) && !_smartAiInflight.Contains(cacheKey))
                    list.Add(new SmartAiBatchRequest { Position = pos, IssueCount = issueCount, CacheKey = cacheKey });
            }
            return list;
        }

        /// <summary>
        /// Covers balls from the minimum up to the maximum, capped at 10. The ball number travels
        /// in `Position` with `NumberMode` set. The list is empty without an API key or a number
        /// query section.
        /// </summary>
        private List<SmartAiBatchRequest> CollectSmartAiNumberRequests()
        {
            List<SmartAiBatchRequest> list = new List<SmartAiBatchRequest>();
            if (!IsSmartAiApiKeyConfigured() || _numberQuerySection == null) return list;
            ProfileConfig p = CurrentProfile();
            string lotteryCode = p != null ? p.LotteryCode : "";
            int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
            if (maxBall > 10) maxBall = 10;
            for (int num = minBall; num <= maxBall; num++)
            {
                int issueCount = ResolveSmartAiIssueCountForNumber(num);
                string cacheKey = BuildSmartAiNumberCacheKey(num, issueCount, GetStatsQueryRecords());
                if (_smartAiCache.ContainsKey(cacheKey) || _smartAiInflight.Contains(cacheKey)) continue;
                list.Add(new SmartAiBatchRequest
                {
                    NumberMode = true,
                    Position = num,
                    IssueCount = issueCount,
                    CacheKey = cacheKey
                });
            }
            return list;
        }

        private List<SmartAiBatchRequest> CollectSmartAiRequests()
        {
            return IsSmartAiNumberQueryMode() ? CollectSmartAiNumberRequests() : CollectSmartAiPositionRequests();
        }

        /// <summary>
        /// Under the queue lock, clears pending and in-flight work, the worker and progress
        /// counters and the schedule flag. Clearing the in-flight set lets those keys be collected
        /// again. `bumpGeneration` also increments `_smartAiPredictGeneration`.
        /// </summary>
        private void ResetSmartAiPredictQueue(bool bumpGeneration = false)
        {
            lock (_smartAiQueueLock)
            {
                if (bumpGeneration) _smartAiPredictGeneration++;
                _smartAiPendingQueue.Clear();
                _smartAiInflight.Clear();
                _smartAiActiveWorkers = 0;
                _smartAiPredictTargetCount = 0;
                _smartAiPredictFailCount = 0;
                _smartAiPredictSchedulePosted = false;
            }
        }

        /// <summary>
        /// Fills missing cache entries with locally computed predictions for the same key range and
        /// key builders that the collectors use. While such an entry stays, the collectors treat
        /// its key as cached and do not request it. Existing entries are kept, and the method does
        /// nothing in the capture-only UI or without an AI-like query.
        /// </summary>
        private void PrefillSmartAiLocalCache()
        {
            if (IsDynamicCaptureOnlyUi()) return;
            if (!IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex())) return;
            List<DrawRecord> records = GetStatsQueryRecords();
            if (records == null || records.Count == 0) return;
            ProfileConfig p = CurrentProfile();
            string lotteryCode = p != null ? p.LotteryCode : "";
            string numStrategy = GetSmartAiNumberStrategy();
            bool numberMode = IsSmartAiNumberQueryMode();
            int maxKey = numberMode ? StatsAnalysis.MaxBallNumber(lotteryCode) : StatsAnalysis.MaxPosition(lotteryCode);
            if (maxKey > 10) maxKey = 10;
            int firstKey = numberMode ? StatsAnalysis.MinBallNumber(lotteryCode) : 1;
            for (int key = firstKey; key <= maxKey; key++)
            {
                int issueCount = numberMode ? ResolveSmartAiIssueCountForNumber(key) : ResolveSmartAiIssueCountForPosition(key);
                string cacheKey = numberMode
                    ? BuildSmartAiNumberCacheKey(key, issueCount, records)
                    : BuildSmartAiCacheKey(key, issueCount, records);
                if (_smartAiCache.ContainsKey(cacheKey)) continue;
                _smartAiCache[cacheKey] = numberMode
                    ? SmartAiClient.BuildLocalNumberPredictWithCounts(key, issueCount, records, lotteryCode, numStrategy)
                    : SmartAiClient.BuildLocalPredictWithCounts(key, issueCount, records, lotteryCode);
            }
        }

        /// <summary>
        /// Runs only in the capture-only UI, while its prediction is running and a key is set. It
        /// starts a new round with fresh retry counts, start time, salt and shown codes. The queue
        /// and cache are reset before `EnsureSmartAiParallelPredict`, so every position is
        /// collected again.
        /// </summary>
        private void KickAiCaptureOnlyPredictAfterNewDraw()
        {
            if (!IsDynamicCaptureOnlyUi() || !_aiCaptureOnlyPredictRunning || !IsSmartAiApiKeyConfigured()) return;
            _aiCaptureRetryCounts.Clear();
            _aiCaptureDeadlineFillActive = false;
            _aiCaptureRoundStartedUtc = DateTime.UtcNow;
            // The salt joins the tick count in hex, the process id in hex and the first 6 hex
            // characters of a new GUID. Each round therefore gets a different value.
            SmartAiClient.CaptureDiversifySalt = Environment.TickCount.ToString("x") + "-"
                + Process.GetCurrentProcess().Id.ToString("x") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            for (int i = 0; i < _aiCaptureLastShownCodes.Length; i++) _aiCaptureLastShownCodes[i] = null;
            ResetSmartAiPredictQueue(true);
            _smartAiCache.Clear();
            _smartAiPredictEnabled = true;
            EnsureAiCaptureDeadlineTimer();
            if (_statusLabel != null)
            {
                int n = GetAiCapturePeriodCount();
                // Integer division turns the deadline in milliseconds into whole seconds for the
                // message.
                _statusLabel.Text = "新开奖，按近" + n + "期推算下一期（" + (AiCaptureRoundDeadlineMs / 1000) + "秒内出齐）…";
            }
            SyncAiCaptureOnlyPeriodHint();
            EnsureSmartAiParallelPredict();
        }

        /// <summary>
        /// The Windows Forms timer is created once and ticks on the UI thread. Its handler stops it
        /// before finalizing, so it fires once per round. Each call restarts the countdown from the
        /// full interval.
        /// </summary>
        private void EnsureAiCaptureDeadlineTimer()
        {
            if (_aiCaptureDeadlineTimer == null)
            {
                _aiCaptureDeadlineTimer = new Timer { Interval = AiCaptureRoundDeadlineMs };
                _aiCaptureDeadlineTimer.Tick += (sender, args) =>
                {
                    _aiCaptureDeadlineTimer.Stop();
                    FinalizeAiCaptureRoundAiOnly();
                };
            }
            _aiCaptureDeadlineTimer.Stop();
            _aiCaptureDeadlineTimer.Interval = AiCaptureRoundDeadlineMs;
            _aiCaptureDeadlineTimer.Start();
        }

        /// <summary>
        /// Entries marked `LocalFallback` are removed first, so the tally counts only real AI
        /// results for positions 1 through 10. Any pending debounced refresh is cancelled, because
        /// the rows are refreshed directly here. The status reads complete only at 10 of 10.
        /// </summary>
        private void FinalizeAiCaptureRoundAiOnly()
        {
            if (!IsDynamicCaptureOnlyUi() || !_aiCaptureOnlyPredictRunning || IsDisposed) return;
            _aiCaptureDeadlineFillActive = false;
            var badKeys = new List<string>();
            foreach (var kv in _smartAiCache)
            {
                if (kv.Value != null && kv.Value.LocalFallback) badKeys.Add(kv.Key);
            }
            foreach (string key in badKeys) _smartAiCache.Remove(key);
            int ready = 0;
            for (int pos = 1; pos <= 10; pos++)
            {
                if (TryGetAiCaptureOnlyPredictBalls(pos, out List<int> balls) && balls != null && balls.Count > 0)
                    ready++;
            }
            if (_aiCaptureRefreshDebounceTimer != null) _aiCaptureRefreshDebounceTimer.Stop();
            _aiCaptureRefreshPending = false;
            if (_positionSection != null)
            {
                RefreshSmartNumberRows(_positionSection);
                if (IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex())) RefreshSmartAiVisibleRows();
            }
            if (_statusLabel != null)
            {
                int n = GetAiCapturePeriodCount();
                _statusLabel.Text = ready >= 10
                    ? "AI推演完成（近" + n + "期 · 10/10）"
                    : "AI推演结束（近" + n + "期 · 真实AI " + ready + "/10）";
            }
            SetSmartAiKeyStatus(ready >= 10 ? ("近" + GetAiCapturePeriodCount() + "期完成") : ("AI " + ready + "/10"),
                ready >= 10 ? Color.FromArgb(0, 120, 60) : Color.FromArgb(180, 100, 0));
            SyncAiCaptureOnlyStartStopButton();
            SyncAiCaptureOnlyPeriodHint();
        }

        /// <summary>
        /// Returns false outside a running capture round, before a round has started
        /// (`DateTime.MinValue`) or once `AiCaptureRetryCutoffSeconds` have passed. Otherwise it
        /// queues a retry for each position 1 through 10 that has no balls, and reports whether any
        /// retry was accepted.
        /// </summary>
        private bool TryRetryMissingAiCapturePositions()
        {
            if (!IsDynamicCaptureOnlyUi() || !_aiCaptureOnlyPredictRunning || !_smartAiPredictEnabled) return false;
            if (_aiCaptureRoundStartedUtc == DateTime.MinValue) return false;
            if ((DateTime.UtcNow - _aiCaptureRoundStartedUtc).TotalSeconds >= AiCaptureRetryCutoffSeconds) return false;
            List<DrawRecord> records = GetStatsQueryRecords();
            int issueCount = GetAiCapturePeriodCount();
            bool queued = false;
            for (int pos = 1; pos <= 10; pos++)
            {
                if (TryGetAiCaptureOnlyPredictBalls(pos, out List<int> cached) && cached != null && cached.Count > 0) continue;
                string key = BuildSmartAiCacheKey(pos, issueCount, records);
                var req = new SmartAiBatchRequest { NumberMode = false, Position = pos, IssueCount = issueCount, CacheKey = key };
                if (TryQueueAiCaptureRetry(req)) queued = true;
            }
            return queued;
        }
    }
}
