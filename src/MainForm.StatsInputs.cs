/*
 * Manages the main form's stats query inputs. It reads issue counts and reference numbers from the
 * visible top rows of the number-query section and refreshes rows when inputs change. It sums the
 * ball counts shown in those rows, fills the rows of the count tabs, handles clipboard paste and
 * copy for the AI key and number boxes, and copies values down a section's rows. The text of every
 * row's input boxes is kept per profile in one JSON file, written by hand and read back with brace
 * matching and regexes. A profile switch captures and writes the old profile's inputs under
 * _statsInputsProfileName before it loads the new one, and every write reads the whole file first,
 * so the other profiles survive.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Finds a position's issue count from visible Number-mode top rows. The first row whose
        /// number box equals the position wins; otherwise the first visible row's count is used;
        /// otherwise the stored per-tab count for positions 1–10; otherwise defaultValue. Example:
        /// visible rows referencing 3 and 5 give position 5 the second row's count, while position
        /// 7 gets the first row's count.
        /// </summary>
        private int GetPositionQueryIssueCount(int position, int defaultValue, int tabIndex = -1)
        {
            if (tabIndex < 0)
            {
                // A negative tabIndex means the caller did not choose one, so the current combo
                // index is used; it only matters in the stored-count fallback near the end.
                tabIndex = GetFunctionQueryComboIndex();
            }
            if (_numberQuerySection == null || position < 1)
            {
                return defaultValue;
            }
            var profile = CurrentProfile();
            // With no current profile the upper bound of positions is 10.
            int maxPosition = profile != null ? StatsAnalysis.MaxPosition(profile.LotteryCode) : 10;
            if (position > maxPosition)
            {
                return defaultValue;
            }

            // Remembers the count of the first qualifying row, so that row decides whenever no row
            // references the requested position.
            int? visibleFallback = null;
            foreach (var row in _numberQuerySection.Rows)
            {
                if (row.Mode != StatsRowMode.Number || row.NumberBox == null || row.IssueBox == null || !IsVisibleNumberQueryTopRow(row))
                {
                    continue;
                }
                // The reference number is read within the range 1 to maxPosition passed to
                // ReadIssueText.
                int refNum = ReadIssueText(row.NumberBox, 0, 1, maxPosition);
                int rowCount = ReadStatsRowIssueCount(row, defaultValue);
                if (!visibleFallback.HasValue)
                {
                    visibleFallback = rowCount;
                }
                if (refNum == position)
                {
                    return rowCount;
                }
            }

            if (visibleFallback.HasValue)
            {
                return visibleFallback.Value;
            }

            // The stored table is indexed by zero-based position, so only positions 1 to 10 reach
            // it; position 4 reads slot 3.
            if (position >= 1 && position <= 10)
            {
                return GetStoredTabIssueCount(tabIndex, position - 1, defaultValue);
            }
            return defaultValue;
        }

        private void RefreshFunctionQueryBottomRows()
        {
        }

        /// <summary>
        /// Handles a row's query button. It may first snapshot the tab's issue counts, then
        /// refreshes either the whole number-query area or just this row.
        /// </summary>
        private void OnStatsRowQueryClicked(StatsRowUi row)
        {
            if (row == null)
            {
                return;
            }

            int tabIndex = GetFunctionQueryComboIndex();
            // The issue counts are captured only for tab indices 0 to 14, and only when the
            // clicked row is a visible Number-mode top row that has an issue box.
            bool persistSourceIssue =
                tabIndex >= 0 && tabIndex < 15 &&
                row.Mode == StatsRowMode.Number &&
                row.IssueBox != null &&
                IsVisibleNumberQueryTopRow(row);
            if (persistSourceIssue)
            {
                // The capture runs before either refresh below.
                CaptureTabIssueCountsFromUi(tabIndex);
            }
            // Number and Position rows route through OnNumberQueryInputsChanged, which also
            // updates this row. Every other mode updates only the clicked row.
            if (row.Mode == StatsRowMode.Number || row.Mode == StatsRowMode.Position)
            {
                OnNumberQueryInputsChanged();
                return;
            }

            UpdateStatsRow(row);
        }

        /// <summary>
        /// Advances the switch-style row updaters for the tabs that are not showing. It covers
        /// visible Number top rows and Function rows on the position section's second grid, passing
        /// false as the last argument. It does nothing when there are no query records.
        /// </summary>
        private void AdvanceInactiveSwitchStateMachines(string lotteryCode)
        {
            var records = GetStatsQueryRecords();
            if (records == null || records.Count == 0)
            {
                return;
            }

            int activeTab = GetFunctionQueryComboIndex();

            if (_numberQuerySection != null)
            {
                foreach (StatsRowUi row in _numberQuerySection.Rows)
                {
                    if (row.Mode != StatsRowMode.Number || !IsVisibleNumberQueryTopRow(row))
                    {
                        continue;
                    }
                    DataGridView grid = row.Grid;
                    if (grid == null)
                    {
                        continue;
                    }
                    // While tab 8 is active, UpdateAutoSwitchStatsRow is skipped here. Tab 10 does
                    // the same for UpdatePosChaseSwitchStatsRow.
                    if (activeTab != 8)
                    {
                        UpdateAutoSwitchStatsRow(row, grid, records, lotteryCode, false);
                    }
                    if (activeTab != 10)
                    {
                        UpdatePosChaseSwitchStatsRow(row, grid, records, lotteryCode, false);
                    }
                }
            }

            // The second pass picks rows by reference equality with SecondGrid, so it returns
            // early when that grid does not exist.
            if (_positionSection == null || _positionSection.SecondGrid == null)
            {
                return;
            }

            foreach (StatsRowUi row in _positionSection.Rows)
            {
                // Only Function-mode rows that live on the second grid take part; rows on the main
                // grid are skipped.
                if (row.Mode != StatsRowMode.Function || row.Grid != _positionSection.SecondGrid)
                {
                    continue;
                }
                DataGridView grid = row.Grid;
                if (grid == null)
                {
                    continue;
                }
                if (activeTab != 8)
                {
                    UpdateAutoSwitchStatsRow(row, grid, records, lotteryCode, false);
                }
                if (activeTab != 10)
                {
                    UpdatePosChaseSwitchStatsRow(row, grid, records, lotteryCode, false);
                }
            }
        }

        /// <summary>
        /// Central refresh after any query input changes. It updates every number-query row, then
        /// the second-grid Function rows for the tab families listed below, then count-tab rows,
        /// and last the query list highlight.
        /// </summary>
        private void OnNumberQueryInputsChanged()
        {
            if (_numberQuerySection != null)
            {
                foreach (StatsRowUi statsRow in _numberQuerySection.Rows)
                {
                    UpdateStatsRow(statsRow);
                }
            }
            RefreshFunctionQueryBottomRows();
            if (_positionSection != null && _positionSection.FunctionQueryCombo != null)
            {
                int tabIdx = _positionSection.FunctionQueryCombo.SelectedIndex;
                // Second-grid Function rows are recomputed only for the smart-AI-like,
                // auto-switch, pos-chase-switch and position tab families. Count tabs are handled
                // separately just after.
                if (IsSmartAiLikeQueryComboIndex(tabIdx) ||
                    IsAutoSwitchQueryComboIndex(tabIdx) ||
                    IsPosChaseSwitchQueryComboIndex(tabIdx) ||
                    IsPositionQueryComboIndex(tabIdx))
                {
                    foreach (StatsRowUi statsRow in _positionSection.Rows)
                    {
                        if (statsRow.Mode == StatsRowMode.Function && statsRow.Grid == _positionSection.SecondGrid)
                        {
                            UpdateStatsRow(statsRow);
                        }
                    }
                }
            }
            // Count tabs rebuild their rows from aggregates instead of going through
            // UpdateStatsRow.
            if (_positionSection != null && _positionSection.FunctionQueryCombo != null && IsCountQueryComboIndex(_positionSection.FunctionQueryCombo.SelectedIndex))
            {
                UpdateFunctionNumberCountQueryRows();
            }
            RefreshQueryListHighlight();
        }

        /// <summary>
        /// Position input changes take the same full refresh path as number inputs.
        /// </summary>
        private void OnPositionQueryInputsChanged()
        {
            OnNumberQueryInputsChanged();
        }

        /// <summary>
        /// Sums the ten displayed cells of all visible top Number rows column by column. It does so
        /// only when every such row references queryNum, and returns null when the section or grid
        /// is missing, no row is visible, or any row references another number. Example: two rows
        /// referencing 7 whose cells parse to [1,0,…] and [2,3,…] give [3,3,…].
        /// </summary>
        private int[] TrySumTopNumberQueryGridCounts(int queryNum, string lotteryCode)
        {
            if (_numberQuerySection == null || _numberQuerySection.Grid == null)
            {
                return null;
            }

            int min = StatsAnalysis.MinBallNumber(lotteryCode);
            int max = StatsAnalysis.MaxBallNumber(lotteryCode);
            var visibleRows = new List<StatsRowUi>();
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode == StatsRowMode.Number && row.NumberBox != null && IsVisibleNumberQueryTopRow(row))
                {
                    visibleRows.Add(row);
                }
            }
            if (visibleRows.Count == 0)
            {
                return null;
            }

            foreach (StatsRowUi row in visibleRows)
            {
                // Each reference is read within the lottery's own ball range, min to max.
                int refNum = ReadIssueText(row.NumberBox, min, min, max);
                if (refNum != queryNum)
                {
                    return null;
                }
            }

            // The result always has ten slots, one per grid column, whatever the lottery.
            int[] sum = new int[10];
            foreach (StatsRowUi row in visibleRows)
            {
                string[] display = new string[10];
                for (int c = 0; c < 10; c++)
                {
                    // Cells that are null or not strings are treated as "--" before parsing.
                    display[c] = row.Grid.Rows[row.RowIndex].Cells[c].Value as string ?? "--";
                }
                int[] rowCounts = StatsAnalysis.ParseGridRowBallCounts(display, lotteryCode);
                for (int i = 0; i < 10; i++)
                {
                    sum[i] += rowCounts[i];
                }
            }
            return sum;
        }

        /// <summary>
        /// Same summing as the number variant, but each row's reference must equal the given
        /// position, read within 1 to the lottery's maximum position.
        /// </summary>
        private int[] TrySumTopPositionQueryGridCounts(int position, string lotteryCode)
        {
            if (_numberQuerySection == null || _numberQuerySection.Grid == null)
            {
                return null;
            }

            int maxPos = StatsAnalysis.MaxPosition(lotteryCode);
            var visibleRows = new List<StatsRowUi>();
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode == StatsRowMode.Number && row.NumberBox != null && IsVisibleNumberQueryTopRow(row))
                {
                    visibleRows.Add(row);
                }
            }
            if (visibleRows.Count == 0)
            {
                return null;
            }

            foreach (StatsRowUi row in visibleRows)
            {
                // A single row that references a different position makes the whole result null.
                int refPos = ReadIssueText(row.NumberBox, 1, 1, maxPos);
                if (refPos != position)
                {
                    return null;
                }
            }

            int[] sum = new int[10];
            foreach (StatsRowUi row in visibleRows)
            {
                string[] display = new string[10];
                for (int c = 0; c < 10; c++)
                {
                    display[c] = row.Grid.Rows[row.RowIndex].Cells[c].Value as string ?? "--";
                }
                int[] rowCounts = StatsAnalysis.ParseGridRowBallCounts(display, lotteryCode);
                for (int i = 0; i < 10; i++)
                {
                    sum[i] += rowCounts[i];
                }
            }
            return sum;
        }

        /// <summary>
        /// Writes aggregate count text into the ten cells of one Function row for the number-count
        /// or position-count tab, then repaints the row and refreshes its sorted-numbers box. Any
        /// other tab leaves the row untouched.
        /// </summary>
        private void UpdateFunctionNumberCountQueryRow(StatsRowUi row)
        {
            if (row == null || row.Section == null || row.Section.SecondGrid == null)
            {
                return;
            }

            int tabIndex = GetFunctionQueryComboIndex();
            // The row's own grid is used when set; otherwise the section's second grid, which the
            // guard above requires.
            DataGridView grid = row.Grid ?? row.Section.SecondGrid;
            // n is the one-based row number. Row index 2 gives n = 3, which serves as a fallback
            // in the ball-number read below.
            int n = row.RowIndex + 1;
            ProfileConfig p = CurrentProfile();
            // With no profile, an empty lottery code is passed to the StatsAnalysis lookups.
            string lotteryCode = p != null ? p.LotteryCode : "";

            string[] display;
            if (IsNumberCountQueryComboIndex(tabIndex))
            {
                int min = StatsAnalysis.MinBallNumber(lotteryCode);
                int max = StatsAnalysis.MaxBallNumber(lotteryCode);
                // Lotteries whose balls start at 0 read the ball number from the position box,
                // bounded by min and max. Other lotteries resolve it via
                // ResolvePositionFromDisplayBox with max as the upper bound.
                int ballNum = min == 0 ? ReadIssueText(row.PositionBox, n, min, max) : ResolvePositionFromDisplayBox(row.PositionBox, row.RowIndex, max);
                display = ResolveNumberCountAggregateDisplay(ballNum, lotteryCode);
            }
            else if (IsPositionCountQueryComboIndex(tabIndex))
            {
                int maxPos = StatsAnalysis.MaxPosition(lotteryCode);
                // Position-count tabs resolve the position against the lottery's maximum position
                // instead of its ball range.
                int pos = ResolvePositionFromDisplayBox(row.PositionBox, row.RowIndex, maxPos);
                display = ResolvePositionCountAggregateDisplay(pos, lotteryCode);
            }
            else
            {
                return;
            }

            for (int c = 0; c < 10; c++)
            {
                grid.Rows[row.RowIndex].Cells[c].Value = display[c];
            }
            // The cells were written directly, so the row is invalidated to make it repaint.
            grid.InvalidateRow(row.RowIndex);
            UpdateRowSortedNumbersBox(row);
        }

        /// <summary>
        /// Rebuilds every second-grid Function row, but only while a count tab is selected.
        /// </summary>
        private void UpdateFunctionNumberCountQueryRows()
        {
            if (_positionSection == null || _positionSection.FunctionQueryCombo == null)
            {
                return;
            }
            int tabIndex = _positionSection.FunctionQueryCombo.SelectedIndex;
            if (!IsCountQueryComboIndex(tabIndex))
            {
                return;
            }
            foreach (StatsRowUi row in _positionSection.Rows)
            {
                if (row.Mode != StatsRowMode.Function || row.Grid != _positionSection.SecondGrid)
                {
                    continue;
                }
                UpdateFunctionNumberCountQueryRow(row);
            }
        }

        /// <summary>
        /// Takes the trimmed clipboard text as an API key and starts its validation, passing
        /// whether a smart-AI-like tab is active. An empty or non-text clipboard returns silently.
        /// </summary>
        private void PasteSmartAiApiKey(StatsSectionUi section)
        {
            if (section == null || section.SmartAiKeyBox == null)
            {
                return;
            }
            try
            {
                if (!Clipboard.ContainsText())
                {
                    return;
                }
                string clip = (Clipboard.GetText() ?? "").Trim();
                if (clip.Length == 0)
                {
                    return;
                }
                BeginSmartAiApiKeyValidation(section, clip, IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex()));
            }
            catch (Exception ex)
            {
                // On an exception the paste button is re-enabled so the user can paste again. The
                // key status turns red and the exception message goes to the status bar.
                if (section.SmartAiPasteBtn != null)
                {
                    section.SmartAiPasteBtn.Enabled = true;
                }
                SetSmartAiKeyStatus("粘贴失败", Color.FromArgb(180, 0, 0));
                if (_statusLabel != null)
                {
                    _statusLabel.Text = "粘贴失败: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Puts the prediction placeholder into every smart-AI display row of all stats sections
        /// and the number-query section.
        /// </summary>
        private void ShowAllSmartAiRowsPredicting()
        {
            if (!IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                return;
            }

            // The batch update wraps all rows, and the finally block ends it even if a row throws.
            BeginStatsGridBatchUpdate();
            try
            {
                Action<StatsRowUi> showOne = delegate(StatsRowUi row)
                {
                    if (!IsSmartAiDisplayRow(row))
                    {
                        return;
                    }
                    // A row uses its own grid, else its section's main grid. Rows with neither are
                    // skipped.
                    DataGridView grid = row.Grid ?? (row.Section != null ? row.Section.Grid : null);
                    if (grid == null)
                    {
                        return;
                    }
                    ShowSmartAiGridPlaceholder(row, grid, "AI\n推演中");
                    UpdateRowSortedNumbersBox(row);
                };

                foreach (StatsSectionUi section in _statsSections)
                {
                    foreach (StatsRowUi row in section.Rows)
                    {
                        showOne(row);
                    }
                }
                if (_numberQuerySection != null)
                {
                    foreach (StatsRowUi row in _numberQuerySection.Rows)
                    {
                        showOne(row);
                    }
                }
            }
            finally
            {
                EndStatsGridBatchUpdate();
            }
        }

        /// <summary>
        /// Recomputes the same rows the placeholder pass touched, but only while a smart-AI-like
        /// tab is selected, inside one batch update.
        /// </summary>
        private void RefreshAllSmartAiRows()
        {
            if (!IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                return;
            }

            BeginStatsGridBatchUpdate();
            try
            {
                foreach (StatsSectionUi section in _statsSections)
                {
                    foreach (StatsRowUi row in section.Rows)
                    {
                        UpdateStatsRow(row);
                    }
                }
                if (_numberQuerySection != null)
                {
                    foreach (StatsRowUi row in _numberQuerySection.Rows)
                    {
                        UpdateStatsRow(row);
                    }
                }
            }
            finally
            {
                EndStatsGridBatchUpdate();
            }
        }

        /// <summary>
        /// Replaces the row's hidden numbers box with the trimmed clipboard text. The row is
        /// recomputed only when its own section's combo is on a smart-AI-like tab.
        /// </summary>
        private void PasteToHiddenNumbersBox(StatsRowUi row)
        {
            if (row == null || row.HiddenNumbersBox == null)
            {
                return;
            }
            try
            {
                if (!Clipboard.ContainsText())
                {
                    return;
                }
                row.HiddenNumbersBox.Text = (Clipboard.GetText() ?? "").Trim();
                if (row.Section != null && row.Section.FunctionQueryCombo != null && IsSmartAiLikeQueryComboIndex(row.Section.FunctionQueryCombo.SelectedIndex))
                {
                    UpdateStatsRow(row);
                }
                if (_statusLabel != null)
                {
                    // The status text is set whether or not the row was recomputed. Clipboard
                    // failures are reported below instead of thrown.
                    _statusLabel.Text = "已粘贴号码";
                }
            }
            catch (Exception ex)
            {
                if (_statusLabel != null)
                {
                    _statusLabel.Text = "粘贴失败: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Copies the trimmed text of a numbers box to the clipboard and echoes it in the status
        /// bar. A blank box leaves the clipboard unchanged.
        /// </summary>
        private void CopyFunctionNumbersBox(TextBoxBase box)
        {
            if (box == null)
            {
                return;
            }
            string text = (box.Text ?? "").Trim();
            if (text.Length == 0)
            {
                return;
            }
            try
            {
                Clipboard.SetText(text);
                if (_statusLabel != null)
                {
                    _statusLabel.Text = "已复制号码: " + text;
                }
            }
            catch (Exception ex)
            {
                if (_statusLabel != null)
                {
                    _statusLabel.Text = "复制失败: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Copies the source row's hide-count text to every later row of the same mode on the same
        /// effective grid, in section order. Example: with rows 0 to 4 and row 2 as the source,
        /// rows 3 and 4 get the text and rows 0 and 1 keep theirs. The text is copied untrimmed,
        /// even when empty.
        /// </summary>
        private void FillHideCountBelow(StatsRowUi sourceRow)
        {
            if (sourceRow == null || sourceRow.Section == null || sourceRow.HideCountBox == null)
            {
                return;
            }
            string hint = sourceRow.HideCountBox.Text ?? "";
            bool reachedSource = false;
            // The effective grid is the row's own grid or the section's main grid, so rows on the
            // second grid never receive values from main-grid rows.
            DataGridView sourceGrid = sourceRow.Grid ?? sourceRow.Section.Grid;
            foreach (StatsRowUi row in sourceRow.Section.Rows)
            {
                if (row.Mode != sourceRow.Mode)
                {
                    continue;
                }
                DataGridView rowGrid = row.Grid ?? row.Section.Grid;
                if (rowGrid != sourceGrid)
                {
                    continue;
                }
                if (row == sourceRow)
                {
                    reachedSource = true;
                    continue;
                }
                if (reachedSource && row.HideCountBox != null)
                {
                    row.HideCountBox.Text = hint;
                }
            }
        }

        /// <summary>
        /// Copies the first row's trimmed issue text to all other rows of the same mode on the same
        /// effective grid. It acts only when row index 0 is the source and its text is non-empty.
        /// </summary>
        private void SyncFirstRowIssueToAllRows(StatsRowUi sourceRow)
        {
            if (sourceRow == null || sourceRow.Section == null || sourceRow.IssueBox == null || sourceRow.RowIndex != 0)
            {
                return;
            }
            string issueText = (sourceRow.IssueBox.Text ?? "").Trim();
            if (issueText.Length == 0)
            {
                return;
            }
            DataGridView sourceGrid = sourceRow.Grid ?? sourceRow.Section.Grid;
            foreach (StatsRowUi row in sourceRow.Section.Rows)
            {
                if (row.Mode != sourceRow.Mode || row == sourceRow || row.IssueBox == null)
                {
                    continue;
                }
                DataGridView rowGrid = row.Grid ?? row.Section.Grid;
                if (rowGrid != sourceGrid)
                {
                    continue;
                }
                // Only rows whose text really differs, by ordinal comparison, are rewritten and
                // recomputed, so unchanged rows cost nothing.
                if (!string.Equals(row.IssueBox.Text, issueText, StringComparison.Ordinal))
                {
                    row.IssueBox.Text = issueText;
                    UpdateStatsRow(row);
                }
            }
        }

        /// <summary>
        /// Switches the working profile. It saves the dynamic runtime state, resets the arena
        /// result and AI position codes, and writes the old profile's inputs. Then it loads the new
        /// profile's inputs, reapplies auto refresh and layout, refreshes data, and records usage.
        /// </summary>
        private void OnProfileChanged()
        {
            if (_profileCombo.SelectedIndex < 0)
            {
                return;
            }
            if (!string.IsNullOrEmpty(_activeDynamicLotteryCode))
            {
                SaveDynamicRuntimeState();
            }
            _arenaRankResult = null;
            ClearDynamicAiPositionCodes();
            ProfileConfig profile = CurrentProfile();
            // This must run before _statsInputsProfileName is reassigned below. That field still
            // names the old profile, and the captured boxes still hold the old profile's values.
            if (_statsInputsReady && !string.IsNullOrEmpty(_statsInputsProfileName))
            {
                WriteStatsInputsFile(_statsInputsProfileName, CaptureCurrentStatsInputs());
            }
            if (profile != null)
            {
                LoadStatsInputsForProfile(profile.Name);
                _statsInputsProfileName = profile.Name;
            }
            ApplyAutoRefresh();
            if (_positionSection != null)
            {
                SyncFunctionQueryModeLayout(_positionSection);
            }
            // State restore runs both before and after RefreshData(false).
            TryRestoreDynamicRuntimeState();
            RefreshData(false);
            TryRestoreDynamicRuntimeState();
            // The telemetry call is skipped while _usageSkipProfileTelemetry is set. A missing
            // profile is reported with an empty name.
            if (!_usageSkipProfileTelemetry)
            {
                TrackUsage("profile_change", -1, null, (profile != null ? profile.Name : null) ?? "");
            }
        }

        /// <summary>
        /// Writes the current inputs under the current profile and records it as the saved profile.
        /// Nothing happens until _statsInputsReady is set. Failures are only shown when showStatus
        /// is true; otherwise they are swallowed.
        /// </summary>
        private void SaveStatsInputs(bool showStatus)
        {
            if (!_statsInputsReady)
            {
                return;
            }
            ProfileConfig profile = CurrentProfile();
            if (profile == null)
            {
                return;
            }

            try
            {
                WriteStatsInputsFile(profile.Name, CaptureCurrentStatsInputs());
                _statsInputsProfileName = profile.Name;
                if (showStatus && _statusLabel != null)
                {
                    _statusLabel.Text = profile.Name + " 查询参数已保存，可继续修改。";
                }
            }
            catch (Exception ex)
            {
                if (showStatus && _statusLabel != null)
                {
                    _statusLabel.Text = "保存失败：" + ex.Message;
                }
            }
        }

        private void LoadStatsInputs(bool refreshStatsRows = true)
        {
            ProfileConfig profile = CurrentProfile();
            if (profile != null)
            {
                LoadStatsInputsForProfile(profile.Name, refreshStatsRows);
            }
        }

        /// <summary>
        /// Restores one profile's saved inputs. A missing or empty entry leaves the UI as it is.
        /// The saved tab is applied first, then each row's box texts, then either a full mode
        /// change with stats recomputed or a layout sync alone, depending on refreshStatsRows.
        /// </summary>
        private void LoadStatsInputsForProfile(string profileName, bool refreshStatsRows = true)
        {
            if (string.IsNullOrEmpty(profileName))
            {
                return;
            }

            Dictionary<string, Dictionary<string, string>> all = ReadAllStatsInputs();
            Dictionary<string, string> fields;
            if (!all.TryGetValue(profileName, out fields) || fields == null || fields.Count == 0)
            {
                return;
            }
            // Old-style tab issue count entries are migrated in place before any field is read.
            MigrateLegacyTabIssueCounts(fields);

            string savedCombo;
            if (fields.TryGetValue(StatsInputsComboKey, out savedCombo))
            {
                int savedIdx;
                if (_positionSection != null && _positionSection.FunctionQueryCombo != null && int.TryParse(savedCombo, out savedIdx))
                {
                    // The saved tab index is normalized first. The capture-only UI forces a
                    // disallowed tab to its fixed tab, and the normal UI replaces a hidden tab
                    // with the first visible one. An index outside the tab page count is not
                    // applied.
                    savedIdx = NormalizeFunctionQueryComboIndex(savedIdx);
                    if (IsDynamicCaptureOnlyUi())
                    {
                        if (!IsDynamicCaptureOnlyAllowedFunctionTab(savedIdx))
                        {
                            savedIdx = DynamicCaptureOnlyFunctionTabIndex;
                        }
                    }
                    else if (!IsFunctionQueryTabVisible(savedIdx))
                    {
                        savedIdx = GetFirstVisibleFunctionQueryTabIndex();
                    }
                    if (savedIdx >= 0 && savedIdx < _positionSection.FunctionQueryCombo.TabPages.Count)
                    {
                        ApplyFunctionQueryTabIndex(_positionSection, savedIdx);
                    }
                }
                else if (_positionSection != null && _positionSection.FunctionQueryCombo != null)
                {
                    // When the stored tab value is not an integer or is missing, the current tab's
                    // issue counts are loaded instead.
                    LoadTabIssueCountsToUi(_positionSection.FunctionQueryCombo.SelectedIndex);
                }
            }
            else if (_positionSection != null && _positionSection.FunctionQueryCombo != null)
            {
                LoadTabIssueCountsToUi(_positionSection.FunctionQueryCombo.SelectedIndex);
            }

            foreach (StatsSectionUi section in _statsSections)
            {
                foreach (StatsRowUi row in section.Rows)
                {
                    string key = StatsRowStorageKey(row);
                    ApplyStatsInputField(fields, key + ".n", row.NumberBox);
                    // MidBox is restored only while visible, the same rule capture uses when
                    // saving it.
                    if (row.MidBox != null && row.MidBox.Visible)
                    {
                        ApplyStatsInputField(fields, key + ".m", row.MidBox);
                    }
                    ApplyStatsInputField(fields, key + ".i", row.IssueBox);
                    ApplyStatsInputField(fields, key + ".p", row.PositionBox);
                    ApplyStatsInputField(fields, key + ".h", row.HideCountBox);
                }
            }

            if (_positionSection != null)
            {
                if (refreshStatsRows)
                {
                    OnFunctionQueryModeChanged(_positionSection);
                }
                else
                {
                    SyncFunctionQueryModeLayout(_positionSection);
                }
            }

            if (refreshStatsRows)
            {
                UpdateTodayNumberStats(_lastSessionRecords, null);
            }
        }

        /// <summary>
        /// Keys that are absent leave the box text as it is, and a stored null becomes an empty
        /// string.
        /// </summary>
        private static void ApplyStatsInputField(Dictionary<string, string> fields, string key, TextBox box)
        {
            if (box == null || !fields.ContainsKey(key))
            {
                return;
            }
            box.Text = fields[key] ?? "";
        }

        /// <summary>
        /// Builds the flat field map for one profile: the function tab index, then five input boxes
        /// per row under StatsRowStorageKey plus a suffix, then the tab issue counts. Keys compare
        /// ordinally.
        /// </summary>
        private Dictionary<string, string> CaptureCurrentStatsInputs()
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            if (_positionSection != null && _positionSection.FunctionQueryCombo != null)
            {
                fields[StatsInputsComboKey] = _positionSection.FunctionQueryCombo.SelectedIndex.ToString();
            }
            foreach (StatsSectionUi section in _statsSections)
            {
                foreach (StatsRowUi row in section.Rows)
                {
                    string key = StatsRowStorageKey(row);
                    CaptureStatsInputField(fields, key + ".n", row.NumberBox);
                    if (row.MidBox != null && row.MidBox.Visible)
                    {
                        CaptureStatsInputField(fields, key + ".m", row.MidBox);
                    }
                    CaptureStatsInputField(fields, key + ".i", row.IssueBox);
                    CaptureStatsInputField(fields, key + ".p", row.PositionBox);
                    CaptureStatsInputField(fields, key + ".h", row.HideCountBox);
                }
            }
            CaptureTabIssueCountsToFields(fields);
            return fields;
        }

        private static void CaptureStatsInputField(Dictionary<string, string> data, string key, TextBox box)
        {
            if (box == null)
            {
                return;
            }
            // A null text is stored as an empty string. Null boxes produce no key, so loading
            // leaves those boxes unchanged.
            data[key] = box.Text ?? "";
        }

        /// <summary>
        /// The key has the form mode:rowIndex:role, for example "Function:0:second", where the role
        /// is "second" only when the row's grid is its section's SecondGrid. Two rows with equal
        /// mode and index on different grids therefore stay apart.
        /// </summary>
        private static string StatsRowStorageKey(StatsRowUi row)
        {
            string gridRole = row.Grid != null && row.Section != null && row.Grid == row.Section.SecondGrid ? "second" : "main";
            return row.Mode + ":" + row.RowIndex + ":" + gridRole;
        }

        /// <summary>
        /// Read-modify-write: loads every stored profile, replaces only this profile's entry, and
        /// rewrites the whole file as indented JSON with CRLF line ends in UTF-8. Names are escaped
        /// with JsonHelper.Escape and values written with JsonHelper.Quote.
        /// </summary>
        private void WriteStatsInputsFile(string profileName, Dictionary<string, string> fields)
        {
            Dictionary<string, Dictionary<string, string>> all = ReadAllStatsInputs();
            all[profileName] = fields;

            StringBuilder sb = new StringBuilder();
            sb.Append("{\r\n  \"profiles\": {\r\n");
            bool firstProfile = true;
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in all)
            {
                if (!firstProfile)
                {
                    sb.Append(",\r\n");
                }
                firstProfile = false;
                sb.Append("    \"").Append(JsonHelper.Escape(kv.Key)).Append("\": {\r\n");
                sb.Append("      \"fields\": {\r\n");
                bool firstField = true;
                foreach (KeyValuePair<string, string> field in kv.Value)
                {
                    if (!firstField)
                    {
                        sb.Append(",\r\n");
                    }
                    firstField = false;
                    sb.Append("        \"").Append(JsonHelper.Escape(field.Key)).Append("\": ").Append(JsonHelper.Quote(field.Value));
                }
                sb.Append("\r\n      }\r\n    }");
            }
            sb.Append("\r\n  }\r\n}\r\n");

            // The target directory is created first when the path has a directory part that does
            // not exist yet.
            string dir = Path.GetDirectoryName(_statsInputsPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_statsInputsPath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Parses the stats input file into profile name to field map without a JSON library. A
        /// missing file, a missing "profiles" key or unbalanced braces give an empty result. File
        /// read errors are not caught here.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> ReadAllStatsInputs()
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            if (!File.Exists(_statsInputsPath))
            {
                return result;
            }

            string json = File.ReadAllText(_statsInputsPath, Encoding.UTF8);
            string profilesKey = "\"profiles\"";
            // The "profiles" key is found case-insensitively, and only the first object after it
            // is parsed.
            int profilesIdx = json.IndexOf(profilesKey, StringComparison.OrdinalIgnoreCase);
            if (profilesIdx < 0)
            {
                return result;
            }
            int objStart = json.IndexOf('{', profilesIdx + profilesKey.Length);
            if (objStart < 0)
            {
                return result;
            }
            int objEnd = JsonHelper.FindMatchingBrace(json, objStart);
            if (objEnd < 0)
            {
                return result;
            }

            string profilesSection = json.Substring(objStart + 1, objEnd - objStart - 1);
            int pos = 0;
            while (pos < profilesSection.Length)
            {
                // Each loop finds the next quoted name followed by an opening brace in the
                // remaining text. When none is left, or braces do not balance, parsing stops and
                // keeps the profiles read so far.
                Match match = Regex.Match(profilesSection.Substring(pos), "\"([^\"]+)\"\\s*:\\s*\\{");
                if (!match.Success)
                {
                    break;
                }
                string name = match.Groups[1].Value;
                // Converts the match back to an index in profilesSection, landing on the brace
                // that ends the pattern. Example: pos 10 with a match at index 3 of length 12
                // gives 10 + 3 + 11 = 24.
                int valueStart = pos + match.Index + match.Length - 1;
                int valueEnd = JsonHelper.FindMatchingBrace(profilesSection, valueStart);
                if (valueEnd < 0)
                {
                    break;
                }
                string entryJson = profilesSection.Substring(valueStart, valueEnd - valueStart + 1);
                var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                int fieldsKey = entryJson.IndexOf("\"fields\"", StringComparison.OrdinalIgnoreCase);
                if (fieldsKey >= 0)
                {
                    int fieldsStart = entryJson.IndexOf('{', fieldsKey);
                    int fieldsEnd = fieldsStart >= 0 ? JsonHelper.FindMatchingBrace(entryJson, fieldsStart) : -1;
                    if (fieldsStart >= 0 && fieldsEnd > fieldsStart)
                    {
                        string fieldsJson = entryJson.Substring(fieldsStart, fieldsEnd - fieldsStart + 1);
                        // Only string values are picked up, because the regex requires a quoted
                        // value. The value pattern allows escaped characters, including escaped
                        // quotes.
                        foreach (Match kv in Regex.Matches(fieldsJson, "\"([^\"]+)\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.Singleline))
                        {
                            fields[kv.Groups[1].Value] = UnescapeJsonString(kv.Groups[2].Value);
                        }
                    }
                }
                // A profile without a usable fields object is still stored, with an empty map.
                result[name] = fields;
                // Parsing resumes after the profile's closing brace, so its inner fields object is
                // never matched as another profile.
                pos = valueEnd + 1;
            }

            return result;
        }

        /// <summary>
        /// Reverses only the \" and \\ escapes; every other backslash sequence is returned as it
        /// stands. Null becomes an empty string.
        /// </summary>
        private static string UnescapeJsonString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s ?? "";
            }
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Passes straight to JsonHelper.UpsertStringField, which edits the JSON text in place
        /// through the ref parameter.
        /// </summary>
        private static void UpsertSettingsStringField(ref string input, string key, string value, string insertAfterKey)
        {
            JsonHelper.UpsertStringField(ref input, key, value, insertAfterKey);
        }
    }
}
