/*
 * Reconfigures the main form's statistics query rows and side panels whenever the function-query
 * combo changes mode, and reads the chase, list and dynamic-scheme values those modes depend on.
 * OnFunctionQueryModeChanged is the entry point: it may advance dynamic scheme state, then runs
 * SyncFunctionQueryModeLayout, then refreshes every stats row inside a batch update.
 * SyncFunctionQueryModeLayout calls a fixed chain of Apply and Sync methods. Each one tests the
 * combo's SelectedIndex itself and adjusts visibility, read-only flags, default counts and X
 * positions on the function rows of the given section and on the number rows of
 * _numberQuerySection. Because these steps touch the same controls, later steps in the chain
 * override earlier ones. SyncLinkedQuerySplitHeader stacks the mode-specific panels down a running
 * y coordinate and then places the split header and second grid below them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Only the simultaneous flag chooses between the two StatsAnalysis display builders;
        /// subset, queryNum and lotteryCode pass through to them unchanged.
        /// </summary>
        private string[] CalcNumberQueryDisplay(List<DrawRecord> subset, int queryNum, string lotteryCode, bool simultaneous)
        {
            return simultaneous
                ? StatsAnalysis.CalcNumberSimultaneousDisplay(subset, queryNum, lotteryCode)
                    : StatsAnalysis.CalcNumberFollowDisplay(subset, queryNum, lotteryCode);
        }

        /// <summary>追号：从区底栏任一行读取坑二（第二号）。</summary>
        private int GetChaseSecondNumberForQueryNum(int queryNum, string lotteryCode)
        {
            // Returns -1 when there is no number-query section, and also when no row has a
            // readable number in its NumberBox.
            if (_numberQuerySection == null) return -1;
            // hasChaseRow marks that the first row with a readable NumberBox has been seen, so the
            // fallback is taken from that row alone.
            bool hasChaseRow = false;
            int prefilled = -1;
            foreach (StatsRowUi r in _numberQuerySection.Rows)
            {
                int n;
                // Rows are skipped unless they are in number mode and their NumberBox parses to a
                // ball number (zero or more) for this lottery code.
                if (r.Mode != StatsRowMode.Number || r.NumberBox == null || !TryReadChaseBallNumber(r.NumberBox, lotteryCode, out n))
                    continue;
                // Records the MidBox value of the first qualifying row as the fallback. Its read
                // result is not checked, so prefilled may hold a negative value when that box is
                // unreadable.
                if (!hasChaseRow && r.MidBox != null)
                {
                    TryReadChaseBallNumber(r.MidBox, lotteryCode, out prefilled);
                    hasChaseRow = true;
                }
                int m;
                // An exact match on the first number returns that row's own second number. For
                // example, with rows (5,12) and (7,3), queryNum 7 returns 3, while queryNum 9
                // falls through to 12.
                if (n == queryNum && r.MidBox != null && TryReadChaseBallNumber(r.MidBox, lotteryCode, out m))
                    return m;
            }

            // With no qualifying rows the result is -1. Otherwise it is the first qualifying row's
            // MidBox value, whether or not that value parsed.
            return hasChaseRow ? prefilled : -1;
        }

        /// <summary>
        /// Wraps ParseRecordBallNumber so that any negative parse result counts as failure. num is
        /// left holding the parsed value either way, and -1 only for a null box.
        /// </summary>
        private static bool TryReadChaseBallNumber(TextBox box, string lotteryCode, out int num)
        {
            num = -1;
            if (box == null) return false;
            num = StatsAnalysis.ParseRecordBallNumber(box.Text, lotteryCode);
            return num >= 0;
        }

        /// <summary>追号：两坑值相同不参与查询。</summary>
        private bool TryReadChaseQueryPair(StatsRowUi row, string lotteryCode, out int numA, out int numB)
        {
            // Both outputs start at -1. numA keeps its parsed value even when the MidBox read
            // fails afterwards.
            numA = numB = -1;
            // A row without both input boxes can never form a pair.
            if (row == null || row.NumberBox == null || row.MidBox == null)
                return false;
            if (!TryReadChaseBallNumber(row.NumberBox, lotteryCode, out numA))
                return false;
            if (!TryReadChaseBallNumber(row.MidBox, lotteryCode, out numB))
                return false;
            // Both numbers parsed but equal, for example 6 and 6, gives false while still leaving
            // 6 in both outputs.
            return numA != numB;
        }

        /// <summary>
        /// Prefers the given row's own MidBox when the row is in number mode. Otherwise it scans
        /// all number rows for a row whose first number equals numA.
        /// </summary>
        private int ReadChaseSecondNumber(StatsRowUi row, int numA, string lotteryCode)
        {
            int numB;
            if (row != null && row.Mode == StatsRowMode.Number && row.MidBox != null
                && TryReadChaseBallNumber(row.MidBox, lotteryCode, out numB))
                return numB;
            return GetChaseSecondNumberForQueryNum(numA, lotteryCode);
        }

        private int GetFunctionQueryComboIndex()
        {
            // Falls back to index 0 when the position section or its combo does not exist, so
            // callers always get an index to test.
            return _positionSection != null && _positionSection.FunctionQueryCombo != null
                ? _positionSection.FunctionQueryCombo.SelectedIndex : 0;
        }

        /// <summary>按查询列表序号（从 1 起，超出范围时取首/末条）读取记录。</summary>
        private DrawRecord GetListRecordByIndex(int listIndex)
        {
            // An empty or missing list yields null no matter what index is asked for.
            if (_listDisplayRecords == null || _listDisplayRecords.Count == 0) return null;
            // Clamps the 1-based index into range before converting to 0-based. With 20 records, 0
            // returns the first record and 25 returns the twentieth.
            if (listIndex < 1) listIndex = 1;
            if (listIndex > _listDisplayRecords.Count) listIndex = _listDisplayRecords.Count;
            return _listDisplayRecords[listIndex - 1];
        }

        private void SyncFunctionQueryModeLayout(StatsSectionUi section)
        {
            // Without a combo there is no mode to lay out, so nothing in the chain runs.
            if (section == null || section.FunctionQueryCombo == null) return;
            // Order matters here. For example, the recent-mode step makes the number rows' issue
            // box visible and editable, and the baseline step, when its mode is active, hides it
            // again. The position step near the end sets position box text and lock state after
            // every Apply step has run.
            UpdateFunctionQueryRowLabels(section);
            ApplyRecentQueryRowControls(section);
            ApplyAutoSwitchQueryRowControls(section);
            ApplyPosChaseSwitchQueryRowControls(section);
            ApplySmartAiQueryRowControls(section);
            ApplyBaselineQueryRowControls(section);
            ApplyDynamicNumberQueryRowControls(section);
            ApplySmartNumberQueryRowControls(section);
            ApplyLinkedQueryRowControls(section);
            ApplyChaseQueryRowControls(section);
            SyncPositionQueryModeControls(section);
            // Runs late so that in capture-only UI it can hide the number grid after the steps
            // above may have re-shown its rows.
            SyncCaptureOnlyNumberQueryVisibility(section);
            // Row height of the linked layout is synced last, after all visibility changes are
            // done.
            SyncLinkedQueryRowHeight(section);
        }

        private void SyncCaptureOnlyNumberQueryVisibility(StatsSectionUi section)
        {
            // Acts only in the dynamic capture-only UI, and only when the number-query grid
            // exists.
            if (!IsDynamicCaptureOnlyUi() || _numberQuerySection?.Grid == null)
                return;
            // The number grid is shown either on the capture-only smart AI page or when the
            // section's combo is on a smart-AI-like mode.
            bool show = IsDynamicCaptureOnlySmartAiPage()
                || (section != null && section.FunctionQueryCombo != null
                    && IsSmartAiLikeQueryComboIndex(section.FunctionQueryCombo.SelectedIndex));
            if (show)
            {
                // When shown, layout is handed to SyncNumberQueryTopRowLayout. A null section
                // falls back to the position section.
                SyncNumberQueryTopRowLayout(section ?? _positionSection);
                return;
            }
            // Hiding collapses the grid to zero height as well, so it takes no vertical space, and
            // each row's control panel is hidden separately.
            _numberQuerySection.Grid.Visible = false;
            _numberQuerySection.Grid.Height = 0;
            foreach (StatsRowUi r in _numberQuerySection.Rows)
            {
                if (r.ControlPanel != null)
                    r.ControlPanel.Visible = false;
            }
        }

        private void OnFunctionQueryModeChanged(StatsSectionUi section)
        {
            if (section == null || section.FunctionQueryCombo == null) return;
            try
            {
                int modeIdx = section.FunctionQueryCombo.SelectedIndex;
                // Dynamic number modes, other than smart monitor, advance the shared scheme state
                // from the current query records before the layout and rows are rebuilt. A missing
                // profile passes an empty lottery code.
                if (IsDynamicNumberQueryComboIndex(modeIdx) && !IsSmartMonitorQueryComboIndex(modeIdx))
                {
                    AdvanceDynamicSharedSchemeState(GetStatsQueryRecords(), CurrentProfile()?.LotteryCode ?? "");
                }
                SyncFunctionQueryModeLayout(section);
                // The batch update brackets the refresh of every row in every stats section. The
                // finally block ensures EndStatsGridBatchUpdate runs even if a row update throws.
                BeginStatsGridBatchUpdate();
                try
                {
                    foreach (StatsSectionUi s in _statsSections)
                    {
                        foreach (StatsRowUi r in s.Rows)
                            UpdateStatsRow(r);
                    }
                    // After the general refresh, recent mode reloads from the list selection and
                    // count mode refills its rows. Every other mode needs only the row updates.
                    if (IsRecentNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
                        UpdateRecentQueryFromListSelection();
                    else if (IsCountQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
                        UpdateFunctionNumberCountQueryRows();
                    // The query list highlight is refreshed on every mode change, whatever mode
                    // was chosen.
                    RefreshQueryListHighlight();
                }
                finally
                {
                    EndStatsGridBatchUpdate();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the switch is reported on the status label, prefixed with a
                // fixed message, instead of propagating out of the event handler.
                if (_statusLabel != null) _statusLabel.Text = "切换查询模式异常：" + ex.Message;
            }
        }

        /// <summary>
        /// Runs in every mode, not just recent mode, because it also restores the default issue and
        /// number-box state that other modes change.
        /// </summary>
        private void ApplyRecentQueryRowControls(StatsSectionUi section)
        {
            if (section == null) return;
            bool recent = section.FunctionQueryCombo != null && IsRecentNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            int modeIdx = section.FunctionQueryCombo != null ? section.FunctionQueryCombo.SelectedIndex : 0;
            // Modes that drive rows by position replace the number input with the row's position
            // number and make it read-only.
            bool hideNumberInput = recent || IsAutoSwitchQueryComboIndex(modeIdx)
                || IsPosChaseSwitchQueryComboIndex(modeIdx) || IsSmartAiLikeQueryComboIndex(modeIdx)
                || IsBaselineQueryComboIndex(modeIdx) || IsDynamicNumberQueryComboIndex(modeIdx);
            // The second chase box appears only in chase mode, and never while recent mode is
            // active.
            bool chaseShowMid = !recent && IsChaseNumberQueryComboIndex(modeIdx);
            foreach (StatsRowUi row in section.Rows)
            {
                // Function rows never show the issue controls or query button, in any mode.
                if (row.Mode != StatsRowMode.Function) continue;
                if (row.IssueBox != null)
                {
                    row.IssueBox.Visible = false;
                    row.IssueBox.ReadOnly = true;
                }
                if (row.IssueLabel != null) row.IssueLabel.Visible = false;
                if (row.QueryBtn != null) row.QueryBtn.Visible = false;
                // In recent mode, a count box that reads as 0 (0 is both the fallback and the
                // lower bound passed to ReadIssueText) is seeded with 8.
                if (recent && row.HideCountBox != null && ReadIssueText(row.HideCountBox, 0, 0, 10) == 0) row.HideCountBox.Text = "8";
                // Passing recent moves the sorted and hidden number boxes to their recent-layout
                // positions. Any other mode restores the standard positions.
                ApplyQueryRowControlLayout(row, recent);
            }

            if (_numberQuerySection == null) return;
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode != StatsRowMode.Number) continue;
                if (row.IssueBox != null)
                {
                    // Number rows get their issue box, label and query button back. A later step
                    // such as the baseline one may hide them again.
                    row.IssueBox.Visible = true;
                    row.IssueBox.ReadOnly = false;
                }
                if (row.IssueLabel != null)
                {
                    row.IssueLabel.Visible = true;
                    row.IssueLabel.Text = "期";
                }
                if (row.QueryBtn != null) row.QueryBtn.Visible = true;
                if (row.MidBox != null)
                {
                    row.MidBox.Visible = chaseShowMid;
                    row.MidBox.ReadOnly = false;
                    // Showing the MidBox also shifts the issue label, issue box and button to the
                    // right, so they do not overlap it.
                    SyncNumberQueryRowInputLayout(row, chaseShowMid);
                }
                else
                    SyncNumberQueryRowInputLayout(row, false);
                if (recent && row.HideCountBox != null && ReadIssueText(row.HideCountBox, 0, 0, 10) == 0) row.HideCountBox.Text = "8";
                ApplyQueryRowControlLayout(row, recent);
                if (row.NumberBox != null)
                {
                    if (hideNumberInput)
                    {
                        // In smart AI position mode, the user's typed number is backed up before
                        // it is replaced by the position.
                        if (IsSmartAiLikeQueryComboIndex(modeIdx) && IsSmartAiPositionQueryMode())
                            BackupSmartAiNumberBoxValue(row);
                        // Rows show their 1-based position, so the third row shows "3". The text
                        // is assigned only when it differs from the current value.
                        string posText = (row.RowIndex + 1).ToString();
                        if (row.NumberBox.Text != posText)
                            row.NumberBox.Text = posText;
                        row.NumberBox.ReadOnly = true;
                    }
                    else
                        row.NumberBox.ReadOnly = false;
                }
            }
        }

        /// <summary>
        /// Only seeds count boxes. In auto-switch mode, function and number rows whose count reads
        /// as 0 get the default of 8.
        /// </summary>
        private void ApplyAutoSwitchQueryRowControls(StatsSectionUi section)
        {
            if (section == null || section.FunctionQueryCombo == null || !IsAutoSwitchQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
                return;
            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode != StatsRowMode.Function) continue;
                if (row.HideCountBox != null && ReadIssueText(row.HideCountBox, 0, 0, 10) == 0)
                    row.HideCountBox.Text = "8";
            }
            if (_numberQuerySection == null) return;
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode != StatsRowMode.Number) continue;
                if (row.HideCountBox != null && ReadIssueText(row.HideCountBox, 0, 0, 10) == 0)
                    row.HideCountBox.Text = "8";
            }
        }

        /// <summary>
        /// Same seeding as the auto-switch step, applied when the position-chase switch mode is
        /// selected.
        /// </summary>
        private void ApplyPosChaseSwitchQueryRowControls(StatsSectionUi section)
        {
            if (section == null || section.FunctionQueryCombo == null || !IsPosChaseSwitchQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
                return;
            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode != StatsRowMode.Function) continue;
                if (row.HideCountBox != null && ReadIssueText(row.HideCountBox, 0, 0, 10) == 0)
                    row.HideCountBox.Text = "8";
            }
            if (_numberQuerySection == null) return;
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode != StatsRowMode.Number) continue;
                if (row.HideCountBox != null && ReadIssueText(row.HideCountBox, 0, 0, 10) == 0)
                    row.HideCountBox.Text = "8";
            }
        }

        /// <summary>号码查询行：显示坑二时右移「期」标、期数框与查询按钮。</summary>
        private static void SyncNumberQueryRowInputLayout(StatsRowUi row, bool showMidBox)
        {
            // Only number rows are moved. Each control keeps its current Y position and only its X
            // changes.
            if (row == null || row.Mode != StatsRowMode.Number) return;
            int issueLblLeft = showMidBox ? StatsNumberIssueLabelX : StatsIssueLabelX;
            int issueBoxLeft = showMidBox ? StatsNumberIssueBoxX : StatsIssueBoxX;
            int queryBtnLeft = showMidBox ? StatsNumberQueryBtnX : StatsQueryBtnX;

            if (row.IssueLabel != null)
                row.IssueLabel.Location = new Point(issueLblLeft, row.IssueLabel.Location.Y);
            if (row.IssueBox != null)
                row.IssueBox.Location = new Point(issueBoxLeft, row.IssueBox.Location.Y);
            if (row.QueryBtn != null)
                row.QueryBtn.Location = new Point(queryBtnLeft, row.QueryBtn.Location.Y);
        }

        private int ReadRecentRequiredNumberCount(StatsRowUi row, int defaultValue)
        {
            if (row == null) return defaultValue;
            // A hidden count box is ignored and the default is returned. A visible one is read
            // with bounds 0 and 10.
            if (row.HideCountBox != null && row.HideCountBox.Visible)
                return ReadIssueText(row.HideCountBox, defaultValue, 0, 10);
            return defaultValue;
        }

        /// <summary>
        /// The two number boxes switch X between the recent and standard layouts. Their labels and
        /// the count box always stay at fixed positions.
        /// </summary>
        private static void ApplyQueryRowControlLayout(StatsRowUi row, bool recentLayout)
        {
            int sortedBoxLeft = recentLayout ? StatsRecentLongNumbersBoxX : StatsFuncNumbersBoxX;
            int hiddenBoxLeft = recentLayout ? StatsRecentShortNumbersBoxX : StatsFuncHiddenNumbersBoxX;

            if (row != null)
            {
                if (row.SortedNumbersLabel != null)
                    row.SortedNumbersLabel.Location = new Point(StatsFuncNumbersLabelX, row.SortedNumbersLabel.Location.Y);
                if (row.SortedNumbersBox != null)
                    row.SortedNumbersBox.Location = new Point(sortedBoxLeft, row.SortedNumbersBox.Location.Y);
                if (row.HideCountLabel != null)
                    row.HideCountLabel.Location = new Point(StatsFuncCountLabelX, row.HideCountLabel.Location.Y);
                if (row.HideCountBox != null)
                    row.HideCountBox.Location = new Point(StatsFuncCountBoxX, row.HideCountBox.Location.Y);
                if (row.HiddenNumbersBox != null)
                    row.HiddenNumbersBox.Location = new Point(hiddenBoxLeft, row.HiddenNumbersBox.Location.Y);
            }
        }

        private static void ApplyStandardQueryRowControlLayout(StatsRowUi row)
        {
            ApplyQueryRowControlLayout(row, false);
        }

        private void SyncPositionQueryModeControls(StatsSectionUi section)
        {
            if (section == null || section.FunctionQueryCombo == null) return;
            int modeIdx = section.FunctionQueryCombo.SelectedIndex;
            // Literal combo indexes 1, 3, 7 and 10, plus baseline, dynamic and smart number modes,
            // lock the position box to the row's own position.
            bool lockPositionInput = modeIdx == 1 || modeIdx == 3 || modeIdx == 7 || modeIdx == 10
                || IsBaselineQueryComboIndex(modeIdx) || IsDynamicNumberQueryComboIndex(modeIdx) || IsSmartNumberQueryComboIndex(modeIdx);
            bool isPrevPosBettingFilter = modeIdx == 8;
            // Stays false here, so it never adds to the lock condition on its own.
            bool hidePrevPositionNumberInRow = false;
            bool smartAiLockedPos = IsSmartAiLikeQueryComboIndex(modeIdx) && IsSmartAiPositionQueryMode();
            bool smartAiLockedNum = IsSmartAiLikeQueryComboIndex(modeIdx) && IsSmartAiNumberQueryMode();
            bool isChase = IsChaseNumberQueryComboIndex(modeIdx);
            bool isLinked = IsLinkedNumberQueryComboIndex(modeIdx);
            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode != StatsRowMode.Function)
                    continue;
                // Linked mode replaces the prefix with a streak label for each row and hides the
                // position box.
                if (isLinked)
                {
                    if (row.PrefixLabel != null)
                        row.PrefixLabel.Text = FormatLinkedQueryRowStreakLabel(row.RowIndex);
                    if (row.PositionBox != null)
                    {
                        row.PositionBox.Visible = false;
                        row.PositionBox.ReadOnly = true;
                    }
                }
                else if (isChase)
                {
                    if (row.PrefixLabel != null)
                    {
                        // Chase mode resizes the prefix label to 60x18 so it fits the chase streak
                        // label, and hides the row's control panel.
                        row.PrefixLabel.Size = new Size(60, 18);
                        row.PrefixLabel.Text = FormatChaseQueryRowStreakLabel(row.RowIndex);
                    }
                    if (row.ControlPanel != null)
                        row.ControlPanel.Visible = false;
                    if (row.PositionBox != null)
                    {
                        row.PositionBox.Visible = false;
                        row.PositionBox.ReadOnly = true;
                    }
                }
                else
                {
                    if (row.PositionBox != null)
                        row.PositionBox.Visible = true;
                    if (row.Mode == StatsRowMode.Function && row.PositionBox != null)
                    {
                        // Index 4, the lock group above, and index 2 all write the formatted
                        // 1-based position and make the box read-only. Any other mode leaves the
                        // box editable and keeps the user's text.
                        if (modeIdx == 4)
                        {
                            string posVal = FormatPositionDisplayNumber(row.RowIndex + 1);
                            if (row.PositionBox.Text != posVal)
                                row.PositionBox.Text = posVal;
                            row.PositionBox.ReadOnly = true;
                        }
                        else if (lockPositionInput || isPrevPosBettingFilter || hidePrevPositionNumberInRow || smartAiLockedPos || smartAiLockedNum)
                        {
                            string posVal = FormatPositionDisplayNumber(row.RowIndex + 1);
                            if (row.PositionBox.Text != posVal)
                                row.PositionBox.Text = posVal;
                            row.PositionBox.ReadOnly = true;
                        }
                        else if (modeIdx == 2)
                        {
                            string posVal = FormatPositionDisplayNumber(row.RowIndex + 1);
                            if (row.PositionBox.Text != posVal)
                                row.PositionBox.Text = posVal;
                            row.PositionBox.ReadOnly = true;
                        }
                        else
                            row.PositionBox.ReadOnly = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the vertical stack above the bottom grid. Each visible panel is placed at x 4 and
        /// the current y, then y advances by its height plus a gap. Hidden panels are parked at
        /// -4000,-4000 so they cannot overlap the stack.
        /// </summary>
        private void SyncLinkedQuerySplitHeader(StatsSectionUi section)
        {
            if (section == null || section.SplitGridHeaderPanel == null || section.SecondGrid == null) return;
            bool show = section.FunctionQueryCombo != null && IsLinkedNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            bool showFnBottom = ShouldShowFunctionQueryBottomGrid(section);
            bool showSmartAi = section.FunctionQueryCombo != null && (IsSmartAiLikeQueryComboIndex(section.FunctionQueryCombo.SelectedIndex)
                || IsDynamicNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex));
            bool showSmartMon = section.FunctionQueryCombo != null && IsSmartMonitorQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            bool showSmartNum = section.FunctionQueryCombo != null && IsSmartNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            // The dynamic rule and review panels are shown only for dynamic modes that are not
            // smart monitor, even though smart monitor also counts as dynamic here.
            bool showDyn = section.FunctionQueryCombo != null && IsDynamicNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex) && !showSmartMon;
            bool showSmartMonScheme = showSmartMon;
            // The starting y comes from GetLinkedSplitAnchorY, and every visible panel below
            // pushes the grid further down.
            int y = GetLinkedSplitAnchorY(section);
            if (section.SmartAiKeyPanel != null)
            {
                // On the capture-only smart AI page, the capture input bar takes the key panel's
                // slot. Its height plus 28 is reserved.
                bool dynCaptureOnly = IsDynamicCaptureOnlySmartAiPage();
                bool showSmartAiKey = showSmartAi && !dynCaptureOnly;
                section.SmartAiKeyPanel.Visible = showSmartAiKey;
                if (showSmartAiKey)
                {
                    section.SmartAiKeyPanel.Location = new Point(4, y);
                    section.SmartAiKeyPanel.BringToFront();
                    y += 41;
                }
                else if (dynCaptureOnly)
                {
                    EnsureAiCaptureOnlyInputBar();
                    if (_aiCaptureOnlyInputPanel != null)
                    {
                        _aiCaptureOnlyInputPanel.Visible = true;
                        _aiCaptureOnlyInputPanel.Location = new Point(4, y);
                        _aiCaptureOnlyInputPanel.BringToFront();
                        SyncAiCaptureOnlyInputBarFromSettings();
                        SyncAiCaptureOnlyLatestDraw();
                        SyncAiCaptureOnlyStartStopButton();
                        SyncAiCaptureOnlySharedCodesLabel();
                        y += _aiCaptureOnlyInputPanel.Height + 8 + 20;
                    }
                }
            }

            // AI 配号面板在此处始终隐藏。
            if (section.AiDataPanel != null)
                section.AiDataPanel.Visible = false;

            // The monitor panel is refreshed only while it is visible.
            if (section.SmartMonitorPanel != null)
            {
                section.SmartMonitorPanel.Visible = showSmartMon;
                if (showSmartMon)
                {
                    section.SmartMonitorPanel.Location = new Point(4, y);
                    section.SmartMonitorPanel.BringToFront();
                    y += StatsSmartMonitorPanelHeight + StatsTopBottomSectionGap;
                    UpdateSmartMonitorPanel();
                }
            }

            if (section.SmartMonitorSchemePanel != null)
            {
                section.SmartMonitorSchemePanel.Visible = showSmartMonScheme;
                if (showSmartMonScheme)
                {
                    section.SmartMonitorSchemePanel.Location = new Point(4, y);
                    section.SmartMonitorSchemePanel.BringToFront();
                    y += StatsSmartMonitorSchemePanelHeight + StatsTopBottomSectionGap;
                    UpdateSmartMonitorSchemePanels(false, null);
                }
                else
                {
                    // Off-screen parking plus SendToBack keeps the hidden scheme panel from
                    // covering other panels.
                    section.SmartMonitorSchemePanel.Location = new Point(-4000, -4000);
                    section.SmartMonitorSchemePanel.SendToBack();
                }
            }

            if (section.SmartNumberSchemePanel != null)
            {
                // In capture-only UI the smart number scheme panel stays hidden, and the capture
                // input and position panels are stacked in its place.
                bool dynCaptureOnly = IsDynamicCaptureOnlyUi();
                bool showSmartNumScheme = showSmartNum && !dynCaptureOnly;
                section.SmartNumberSchemePanel.Visible = showSmartNumScheme;
                if (showSmartNumScheme)
                {
                    section.SmartNumberSchemePanel.Location = new Point(4, y);
                    section.SmartNumberSchemePanel.BringToFront();
                    if (section.SmartNumberPlanPanel != null)
                    {
                        section.SmartNumberPlanPanel.Visible = true;
                        // The plan panel sits 28 pixels below the top of the scheme panel's slot,
                        // at its own X, and does not advance y separately.
                        section.SmartNumberPlanPanel.Location = new Point(
                            GetSmartNumberPlanPanelX(),
                            y + 28);
                        section.SmartNumberPlanPanel.BringToFront();
                    }
                    y += StatsSmartNumberPanelHeight + StatsSmartNumberBottomGap;
                }
                else
                {
                    if (section.SmartNumberPlanPanel != null)
                    {
                        section.SmartNumberPlanPanel.Visible = false;
                        section.SmartNumberPlanPanel.Location = new Point(-4000, -4000);
                    }
                    section.SmartNumberSchemePanel.Location = new Point(-4000, -4000);
                    section.SmartNumberSchemePanel.SendToBack();
                    if (showSmartNum && dynCaptureOnly)
                    {
                        EnsureAiCaptureOnlyInputBar();
                        EnsureAiCaptureOnlyPositionPanel();
                        if (_aiCaptureOnlyInputPanel != null)
                        {
                            _aiCaptureOnlyInputPanel.Visible = true;
                            _aiCaptureOnlyInputPanel.Location = new Point(4, y);
                            _aiCaptureOnlyInputPanel.BringToFront();
                            SyncAiCaptureOnlyInputBarFromSettings();
                            SyncAiCaptureOnlyLatestDraw();
                            y += _aiCaptureOnlyInputPanel.Height + 8;
                        }
                        if (_aiCaptureOnlyPosPanel != null)
                        {
                            _aiCaptureOnlyPosPanel.Visible = true;
                            _aiCaptureOnlyPosPanel.Location = new Point(4, y);
                            _aiCaptureOnlyPosPanel.BringToFront();
                            SyncAiCaptureOnlyPositionResults(section);
                            y += _aiCaptureOnlyPosPanel.Height + 16;
                        }
                    }
                    else
                    {
                        // The input bar is kept visible on the capture-only smart AI page, because
                        // the key-panel branch above placed it there.
                        if (!IsDynamicCaptureOnlySmartAiPage() && _aiCaptureOnlyInputPanel != null)
                        {
                            _aiCaptureOnlyInputPanel.Visible = false;
                            _aiCaptureOnlyInputPanel.Location = new Point(-4000, -4000);
                        }
                        if (_aiCaptureOnlyPosPanel != null)
                        {
                            _aiCaptureOnlyPosPanel.Visible = false;
                            _aiCaptureOnlyPosPanel.Location = new Point(-4000, -4000);
                        }
                    }
                }
            }

            // When smart number mode is active, the monitor scheme panel is pushed behind so it
            // cannot cover the number scheme panel.
            if (section.SmartNumberSchemePanel != null && showSmartNum)
                section.SmartMonitorSchemePanel?.SendToBack();

            if (section.DynamicRulePanel != null)
            {
                section.DynamicRulePanel.Visible = showDyn;
                if (showDyn)
                {
                    section.DynamicRulePanel.Location = new Point(4, y);
                    section.DynamicRulePanel.BringToFront();
                    y += StatsDynamicRulePanelHeight + StatsTopBottomSectionGap;
                }
            }

            if (section.DynamicReviewPanel != null)
            {
                section.DynamicReviewPanel.Visible = showDyn;
                if (showDyn)
                {
                    section.DynamicReviewPanel.Location = new Point(4, y);
                    section.DynamicReviewPanel.BringToFront();
                    y += StatsDynamicReviewPanelHeight + StatsTopBottomSectionGap;
                    RefreshDynamicReviewPanel();
                }
            }

            if (section.BetRecordPanel != null)
            {
                // The bet record panel needs the dynamic mode, its per-section shown flag and the
                // unlock flag together. The toggle button is updated whatever the outcome.
                bool showBetRecord = showDyn && section.BetRecordShown && _betRecordUnlocked;
                section.BetRecordPanel.Visible = showBetRecord;
                if (showBetRecord)
                {
                    section.BetRecordPanel.Location = new Point(4, y);
                    section.BetRecordPanel.BringToFront();
                    y += GetBetRecordPanelHeight(section) + StatsTopBottomSectionGap;
                    ApplyBetRecordPanelExpandedState(section);
                    RefreshBetRecordPanel();
                }
                UpdateBetRecordToggleBtn(section);
            }

            section.SplitGridHeaderPanel.Location = new Point(4, y);
            // The split header appears only in linked mode with the bottom grid shown. The second
            // grid follows the bottom-grid flag alone.
            section.SplitGridHeaderPanel.Visible = show && showFnBottom;
            section.SecondGrid.Visible = showFnBottom;
            if (show && showFnBottom)
                y += StatsHeaderHeight + StatsHeaderGap;
            section.SecondGrid.Location = new Point(4, y);
            if (showFnBottom)
            {
                int queryBottomRows = GetFunctionQueryVisibleBottomRowCount(section);
                // Grid height is row height times visible rows plus 2. For example, rows of 24
                // pixels and 5 visible rows give 122.
                section.SecondGrid.Height = GetStatsGridRowHeight(section) * queryBottomRows + 2;
            }
            else
                section.SecondGrid.Height = 0;
            int bottomRowH = GetStatsGridRowHeight(section);
            SyncFunctionQueryControlsGroupBox(section, y, bottomRowH, showFnBottom);
            // The BringToFront calls are repeated in this order so that the last call wins. The
            // split header ends on top, above the tabs and mode panels.
            if (showSmartAi && section.SmartAiKeyPanel != null && section.SmartAiKeyPanel.Visible)
                section.SmartAiKeyPanel.BringToFront();
            if (_aiCaptureOnlyInputPanel != null && _aiCaptureOnlyInputPanel.Visible)
                _aiCaptureOnlyInputPanel.BringToFront();
            BringFunctionQueryTabsToFront(section);
            if (showSmartMon && section.SmartMonitorPanel != null)
                section.SmartMonitorPanel.BringToFront();
            if (showSmartMonScheme && section.SmartMonitorSchemePanel != null)
                section.SmartMonitorSchemePanel.BringToFront();
            if (showSmartNum && section.SmartNumberSchemePanel != null)
                section.SmartNumberSchemePanel.BringToFront();
            // Smart number mode also re-lays out the number query top row after its panels are
            // placed.
            if (showSmartNum)
                SyncNumberQueryTopRowLayout(section);
            if (showDyn && section.DynamicRulePanel != null)
                section.DynamicRulePanel.BringToFront();
            if (showDyn && section.DynamicReviewPanel != null)
                section.DynamicReviewPanel.BringToFront();
            if (show && showFnBottom)
            {
                section.SplitGridHeaderPanel.BringToFront();
                // Invalidate forces the header to repaint at its new position.
                section.SplitGridHeaderPanel.Invalidate();
            }
        }

        private void ApplySmartAiQueryRowControls(StatsSectionUi section)
        {
            if (section == null) return;
            // The five smart AI buttons and combos are shown only in smart-AI-like modes.
            bool show = section.FunctionQueryCombo != null && IsSmartAiLikeQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
            if (section.SmartAiPasteBtn != null) section.SmartAiPasteBtn.Visible = show;
            if (section.SmartAiModelCombo != null) section.SmartAiModelCombo.Visible = show;
            if (section.SmartAiStartBtn != null) section.SmartAiStartBtn.Visible = show;
            if (section.SmartAiStopBtn != null) section.SmartAiStopBtn.Visible = show;
            if (section.SmartAiQueryModeCombo != null) section.SmartAiQueryModeCombo.Visible = show;
            if (show)
            {
                SyncSmartAiPredictControlStates();
                // When prediction is disabled, the key status shows a stopped message in grey.
                if (!_smartAiPredictEnabled)
                    SetSmartAiKeyStatus("已停止", Color.FromArgb(120, 125, 135));
                string defaultCount;
                // The default count is 8, except in capture-only UI where it comes from the smart
                // number code count.
                if (!IsDynamicCaptureOnlyUi())
                    defaultCount = "8";
                else
                {
                    defaultCount = GetSmartNumberCodeCount().ToString();
                }
                foreach (StatsRowUi row in section.Rows)
                {
                    if (row.Mode != StatsRowMode.Function || row.HideCountBox == null)
                        continue;
                    row.HideCountBox.ReadOnly = false;
                    // In capture-only UI every function row's count is overwritten. Otherwise the
                    // default is written only when the count reads 0 or less.
                    if (IsDynamicCaptureOnlyUi())
                    {
                        row.HideCountBox.Text = defaultCount;
                        continue;
                    }
                    if (ReadIssueText(row.HideCountBox, 0, 0, 10) <= 0)
                        row.HideCountBox.Text = defaultCount;
                }
            }
            // Paste controls are hidden in every row in every mode, not only in smart AI mode.
            foreach (StatsRowUi row in section.Rows)
            {
                HideStatsRowPasteControl(row);
            }
            if (_numberQuerySection == null) return;
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                HideStatsRowPasteControl(row);
                // Number rows get an editable count, seeded with 8 when it reads 0 or less, only
                // in smart AI mode.
                if (!show || row.Mode != StatsRowMode.Number || row.HideCountBox == null)
                    continue;
                row.HideCountBox.ReadOnly = false;
                if (ReadIssueText(row.HideCountBox, 0, 0, 10) <= 0)
                    row.HideCountBox.Text = "8";
            }
        }

        private void ApplyBaselineQueryRowControls(StatsSectionUi section)
        {
            // Acts only in baseline mode. It hides the key and AI data panels and the issue
            // controls on both row types.
            if (section == null || section.FunctionQueryCombo == null || !IsBaselineQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
                return;
            if (section.SmartAiKeyPanel != null)
                section.SmartAiKeyPanel.Visible = false;
            if (section.AiDataPanel != null)
                section.AiDataPanel.Visible = false;
            foreach (StatsRowUi row in section.Rows)
            {
                if (row.Mode != StatsRowMode.Function)
                    continue;
                if (row.IssueBox != null)
                {
                    row.IssueBox.Visible = false;
                    row.IssueBox.ReadOnly = true;
                }
                if (row.IssueLabel != null)
                    row.IssueLabel.Visible = false;
                if (row.QueryBtn != null)
                    row.QueryBtn.Visible = false;
                if (row.HideCountBox != null)
                {
                    // The count is reset to 8 when it is blank or reads below zero. The fallback
                    // of -1 makes unparseable text count as below zero.
                    if (string.IsNullOrWhiteSpace(row.HideCountBox.Text) || ReadIssueText(row.HideCountBox, -1, -1, 10) < 0)
                        row.HideCountBox.Text = "8";
                    row.HideCountBox.ReadOnly = false;
                }
                if (row.PrefixLabel != null)
                    row.PrefixLabel.Text = "位置";
                if (row.PositionBox != null)
                {
                    row.PositionBox.Visible = true;
                    row.PositionBox.ReadOnly = false;
                }
                HideStatsRowPasteControl(row);
            }
            if (_numberQuerySection == null)
                return;
            // Number rows in baseline mode keep their number and count boxes editable, while the
            // issue controls are hidden.
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode != StatsRowMode.Number)
                    continue;
                if (row.IssueBox != null)
                {
                    row.IssueBox.Visible = false;
                    row.IssueBox.ReadOnly = true;
                }
                if (row.IssueLabel != null)
                    row.IssueLabel.Visible = false;
                if (row.QueryBtn != null)
                    row.QueryBtn.Visible = false;
                if (row.PrefixLabel != null)
                    row.PrefixLabel.Text = "位置";
                if (row.NumberBox != null)
                    row.NumberBox.ReadOnly = false;
                if (row.HideCountBox != null)
                    row.HideCountBox.ReadOnly = false;
                HideStatsRowPasteControl(row);
            }
        }

        /// <summary>动态号码：连开期数（默认 10 期，1–120）。</summary>
        private int GetDynamicSchemeRunPeriods()
        {
            // Settings are ensured first so the stored value can be read when the panel is not in
            // use.
            EnsureDynamicNumberSettings();
            // While the rule panel is visible, its spin box value wins over the stored setting.
            if (_positionSection?.DynamicRunPeriodBox != null && _positionSection.DynamicRulePanel != null && _positionSection.DynamicRulePanel.Visible)
                return (int)_positionSection.DynamicRunPeriodBox.Value;
            // Without settings the default is 10. The stored value is clamped into the AppSettings
            // range, so a stored 0 becomes the minimum.
            int v = _appSettings?.DynamicSchemeRunPeriods ?? 10;
            if (v < AppSettings.DynamicSchemeRunPeriodsMin) v = AppSettings.DynamicSchemeRunPeriodsMin;
            if (v > AppSettings.DynamicSchemeRunPeriodsMax) v = AppSettings.DynamicSchemeRunPeriodsMax;
            return v;
        }

        /// <summary>动态号码：评估期数（默认 5 期，1–120）。</summary>
        private int GetDynamicSchemeEvalPeriods()
        {
            // Same precedence as the run periods: the visible rule panel's spin box first, then
            // the stored setting clamped, with a default of 5.
            EnsureDynamicNumberSettings();
            if (_positionSection?.DynamicEvalPeriodBox != null && _positionSection.DynamicRulePanel != null && _positionSection.DynamicRulePanel.Visible)
                return (int)_positionSection.DynamicEvalPeriodBox.Value;
            int v = _appSettings?.DynamicSchemeEvalPeriods ?? 5;
            if (v < AppSettings.DynamicSchemeEvalPeriodsMin) v = AppSettings.DynamicSchemeEvalPeriodsMin;
            if (v > AppSettings.DynamicSchemeEvalPeriodsMax) v = AppSettings.DynamicSchemeEvalPeriodsMax;
            return v;
        }

        private bool ShouldReRankDynamicSchemes(int cycleCount, string lastProcessedDraw)
        {
            // A sticky list scheme blocks re-ranking entirely while sticking is enabled.
            if (GetDynamicListSchemeStickEnabled() && _listStickySchemeKind.HasValue)
                return false;
            int runPeriods = GetDynamicSchemeRunPeriods();
            // Re-ranks when no draw has been processed yet, or once the cycle has reached the run
            // period. With 10 run periods, a cycle count of 9 gives false and 10 gives true.
            return string.IsNullOrEmpty(lastProcessedDraw) || cycleCount >= runPeriods;
        }

        private int GetDynamicSchemeCycleLeft(int cycleCount)
        {
            int runPeriods = GetDynamicSchemeRunPeriods();
            // A cycle count of zero or less means a fresh cycle, so the full run period remains.
            // Otherwise the count is subtracted with a floor of 0: run 10 and cycle 3 leave 7, and
            // cycle 12 leaves 0.
            if (cycleCount <= 0) return runPeriods;
            return Math.Max(0, runPeriods - cycleCount);
        }
    }
}
