/*
 * Fills one statistics row of a query grid for the mode selected in the function-query combo box,
 * then mirrors that row into its shown and hidden number text boxes. UpdateStatsRow is the
 * dispatcher. After a license check it sends count, recent, auto-switch, position-chase, baseline,
 * smart, dynamic and AI-like modes to their own updaters. Otherwise it takes the newest issues
 * through StatsAnalysis.TakeIssues and writes ten display strings into cells 0 to 9, based on the
 * row's Cycle, Number, Position or Function mode. The sorted-number helpers read those ten cells
 * back, so they must run after the cells are written. Ball values are shown as single digits, with
 * 10 shown as 0, and the issue-count helpers decide how many draws each row analyses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
namespace LotteryMonitor
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// The checks run in a fixed order and the first matching mode wins. The license check
        /// comes first, then the count-threshold mode, then recent mode, then the switch modes,
        /// then baseline, smart, dynamic and AI-like modes, and last the generic
        /// Cycle/Number/Position/Function path. Moving a check changes which updater owns a row.
        /// </summary>
        private void UpdateStatsRow(StatsRowUi row)
        {
            // Rows without a section are ignored. The grid fallback and every SecondGrid
            // comparison below dereference Section.
            if (row == null || row.Section == null) { return; }
            if (!IsClientLicenseAllowed())
            {
                // When the license is refused, the blocked-row renderer takes over and no
                // statistics are computed.
                ApplyBlockedLicenseStatsRow(row);
                return;
            }
            // The row's own grid takes precedence. Rows that have no grid of their own use the
            // section's main grid.
            DataGridView grid = row.Grid ?? row.Section.Grid;
            if (grid == null) { return; }
            int comboIndex = GetFunctionQueryComboIndex();
            // Count-threshold mode applies only to Function rows that sit in the section's second
            // grid. It is resolved before the profile is read.
            bool useCountThresholdMode = row.Mode == StatsRowMode.Function
                && row.Grid == row.Section.SecondGrid
                && IsCountQueryComboIndex(comboIndex);
            if (useCountThresholdMode)
            {
                UpdateFunctionNumberCountQueryRow(row);
                return;
            }

            ProfileConfig profile = CurrentProfile();
            // Without a profile the lottery code is the empty string, and every StatsAnalysis call
            // below receives that string.
            string lotteryCode = profile != null ? profile.LotteryCode : "";
            bool isRecentMode = IsRecentNumberQueryComboIndex(comboIndex);
            List<DrawRecord> rowSubset;
            // Recent mode reads its own record list rather than an issue-limited subset, so it
            // returns before any subset is taken.
            if (isRecentMode) {
                UpdateRecentStatsRow(row, grid, lotteryCode);
                return;
            }
            // Number rows in either switch mode run both updaters, each with a flag saying whether
            // its display is active. The row always returns here.
            if (row.Mode == StatsRowMode.Number && (IsAutoSwitchQueryComboIndex(comboIndex) || IsPosChaseSwitchQueryComboIndex(comboIndex)))
            {
                bool showAutoRow = IsAutoSwitchQueryComboIndex(comboIndex);
                bool showPosChaseRow = IsPosChaseSwitchQueryComboIndex(comboIndex);
                UpdateAutoSwitchStatsRow(row, grid, GetStatsQueryRecords(), lotteryCode, showAutoRow);
                UpdatePosChaseSwitchStatsRow(row, grid, GetStatsQueryRecords(), lotteryCode, showPosChaseRow);
                return;
            }
            // Second-grid Function rows also run both switch updaters. They continue to the later
            // modes only when neither flag is set.
            if (row.Mode == StatsRowMode.Function && row.Grid == row.Section.SecondGrid)
            {
                bool showAutoRow = IsAutoSwitchQueryComboIndex(comboIndex);
                bool showPosChaseRow = IsPosChaseSwitchQueryComboIndex(comboIndex);
                UpdateAutoSwitchStatsRow(row, grid, GetStatsQueryRecords(), lotteryCode, showAutoRow);
                UpdatePosChaseSwitchStatsRow(row, grid, GetStatsQueryRecords(), lotteryCode, showPosChaseRow);
                if (showAutoRow || showPosChaseRow) { return; }
            }
            // Baseline, smart and dynamic modes each update only visible top Number rows and
            // second-grid Function rows. Every other row returns without being touched.
            if (IsBaselineQueryComboIndex(comboIndex))
            {
                // The full query record list is passed here without trimming to an issue count,
                // unlike the AI-like and generic paths.
                List<DrawRecord> baselineSubset = GetStatsQueryRecords();
                if (row.Mode == StatsRowMode.Number && IsVisibleNumberQueryTopRow(row))
                {
                    UpdateBaselineStatsRow(row, grid, baselineSubset, lotteryCode);
                    return;
                }

                if (row.Mode == StatsRowMode.Function && row.Grid == row.Section.SecondGrid)
                {
                    UpdateBaselineStatsRow(row, grid, baselineSubset, lotteryCode);
                    return;
                }
                return;
            }
            if (IsSmartNumberQueryComboIndex(comboIndex))
            {
                List<DrawRecord> smartSubset = GetStatsQueryRecords();
                if (row.Mode == StatsRowMode.Number && IsVisibleNumberQueryTopRow(row))
                {
                    UpdateSmartNumberStatsRow(row, grid, smartSubset, lotteryCode);
                    return;
                }
                if (row.Mode == StatsRowMode.Function && row.Grid == row.Section.SecondGrid)
                {
                    UpdateSmartNumberStatsRow(row, grid, smartSubset, lotteryCode);
                    return;
                }
                return;
            }
            if (IsDynamicNumberQueryComboIndex(comboIndex))
            {
                // 动态数字使用全部历史记录计算号码集合，再按当前前/后期设置截取展示。
                List<DrawRecord> dynamicSubset = GetDynamicSchemeHistoryRecords(null);
                if (row.Mode == StatsRowMode.Number && IsVisibleNumberQueryTopRow(row))
                {
                    UpdateDynamicNumberStatsRow(row, grid, dynamicSubset, lotteryCode);
                    return;
                }

                if (row.Mode == StatsRowMode.Function && row.Grid == row.Section.SecondGrid)
                {
                    UpdateDynamicNumberStatsRow(row, grid, dynamicSubset, lotteryCode);
                    return;
                }

                return;
            }
            // AI-like modes first trim the query records to the row's resolved issue count, then
            // pick the top or bottom updater by row kind.
            if (IsSmartAiLikeQueryComboIndex(comboIndex))
            {
                if (row.Mode == StatsRowMode.Number && IsVisibleNumberQueryTopRow(row))
                {
                    int aiTopIssueCount = ResolveStatsRowIssueCount(row, comboIndex);
                    List<DrawRecord> aiTopSubset = StatsAnalysis.TakeIssues(GetStatsQueryRecords(), aiTopIssueCount);
                    UpdateSmartAiTopStatsRow(row, grid, aiTopSubset, lotteryCode);
                    return;
                }
                if (row.Mode == StatsRowMode.Function && row.Grid == row.Section.SecondGrid)
                {
                    int aiBottomIssueCount = ResolveStatsRowIssueCount(row, comboIndex);
                    List<DrawRecord> aiSubset = StatsAnalysis.TakeIssues(GetStatsQueryRecords(), aiBottomIssueCount);
                    UpdateSmartAiStatsRow(row, grid, aiSubset, lotteryCode);
                    return;
                }
                return;
            }
            // Generic path: ResolveStatsRowIssueCount picks how many issues to keep, and
            // TakeIssues trims the query records to that count.
            int issueCount = ResolveStatsRowIssueCount(row, comboIndex);
            rowSubset = StatsAnalysis.TakeIssues(GetStatsQueryRecords(), issueCount);
            StatsRowMode mode = row.Mode;
            // With no draws every cell shows "--". The box refresh then clears both boxes: the
            // grid parser skips "--", and the linked updater needs at least two draws.
            if (rowSubset.Count == 0)
            {
                for (int k = 0; k < 10; k++) { grid.Rows[row.RowIndex].Cells[k].Value = "--"; }
                grid.InvalidateRow(row.RowIndex);
                if (IsLinkedNumberQueryComboIndex(comboIndex)) {
                    UpdateLinkedRowSortedNumbersBox(row, rowSubset, lotteryCode);
                } else {
                    UpdateRowSortedNumbersBox(row);
                }
                // Position rows in position-count mode refresh the function count rows even when
                // the result is empty.
                if (row.Mode == StatsRowMode.Position && IsPositionCountQueryComboIndex(comboIndex)) {
                    UpdateFunctionNumberCountQueryRows();
                }
                return;
            }
            // Cycle rows write their cells and fall through to the shared invalidate and box
            // update at the end. Number and Position rows return early instead.
            if (mode == StatsRowMode.Cycle)
            {
                string[] cycleRes = StatsAnalysis.CalcCycleDisplay(rowSubset, lotteryCode);
                for (int k = 0; k < 10; k++) { grid.Rows[row.RowIndex].Cells[k].Value = cycleRes[k]; }
            }
            if (mode == StatsRowMode.Number)
            {
                string[] numRes;
                if (IsPositionQueryComboIndex(comboIndex) || IsPositionCountQueryComboIndex(comboIndex)) {
                    // In position query modes the Number row's box holds a position, limited to 1
                    // through the lottery's maximum position.
                    int queryPos = ReadIssueText(row.NumberBox, 1, 1, StatsAnalysis.MaxPosition(lotteryCode));
                    numRes = ResolvePositionQueryDisplay(rowSubset, queryPos, lotteryCode, comboIndex);
                } else if (IsLinkedNumberQueryComboIndex(comboIndex)) {
                    int linkedNum = ReadIssueText(row.NumberBox, StatsAnalysis.MinBallNumber(lotteryCode), StatsAnalysis.MinBallNumber(lotteryCode), StatsAnalysis.MaxBallNumber(lotteryCode));
                    numRes = StatsAnalysis.CalcLinkedNumberDisplay(rowSubset, linkedNum, lotteryCode);
                } else if (IsChaseNumberQueryComboIndex(comboIndex)) {
                    int chaseNum, chaseSecondNum;
                    // Chase queries need a valid number pair. Without one the row is blanked, both
                    // boxes are cleared, and no statistics are computed.
                    if (!TryReadChaseQueryPair(row, lotteryCode, out chaseNum, out chaseSecondNum)) {
                        for (int k = 0; k < 10; k++) { grid.Rows[row.RowIndex].Cells[k].Value = "--"; }
                        grid.InvalidateRow(row.RowIndex);
                        if (row.SortedNumbersBox != null) { row.SortedNumbersBox.Text = ""; }
                        if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; }
                        return;
                    }
                    numRes = StatsAnalysis.CalcChaseNumberDisplay(rowSubset, chaseNum, chaseSecondNum, lotteryCode);
                } else if (IsDynamicNumberQueryComboIndex(comboIndex)) {
                    int dynNum = ReadIssueText(row.NumberBox, StatsAnalysis.MinBallNumber(lotteryCode), StatsAnalysis.MinBallNumber(lotteryCode), StatsAnalysis.MaxBallNumber(lotteryCode));
                    numRes = StatsAnalysis.CalcNumberDynamicDisplay(rowSubset, dynNum, lotteryCode);
                } else {
                    int queryNum = ReadIssueText(row.NumberBox, StatsAnalysis.MinBallNumber(lotteryCode), StatsAnalysis.MinBallNumber(lotteryCode), StatsAnalysis.MaxBallNumber(lotteryCode));
                    // The default number query also passes the row's simultaneous-mode setting to
                    // the calculation.
                    numRes = CalcNumberQueryDisplay(rowSubset, queryNum, lotteryCode, ReadNumberQuerySimultaneousMode(row));
                }
                for (int k = 0; k < 10; k++) { grid.Rows[row.RowIndex].Cells[k].Value = numRes[k]; }
                grid.InvalidateRow(row.RowIndex);
                if (IsLinkedNumberQueryComboIndex(comboIndex)) {
                    UpdateLinkedRowSortedNumbersBox(row, rowSubset, lotteryCode);
                } else if (IsChaseNumberQueryComboIndex(comboIndex)) {
                    UpdateChaseRowSortedNumbersBox(row, rowSubset, lotteryCode);
                } else {
                    UpdateRowSortedNumbersBox(row);
                }
                return;
            }
            if (mode == StatsRowMode.Position)
            {
                // A Position row without a position box queries the position matching its row, for
                // example row index 0 queries position 1.
                int queryPos = row.PositionBox != null
                    ? ReadIssueText(row.PositionBox, 1, 1, StatsAnalysis.MaxPosition(lotteryCode))
                    : (row.RowIndex + 1);
                string[] posRes = ResolvePositionQueryDisplay(rowSubset, queryPos, lotteryCode, comboIndex);
                for (int k = 0; k < 10; k++) { grid.Rows[row.RowIndex].Cells[k].Value = posRes[k]; }
                grid.InvalidateRow(row.RowIndex);
                UpdateRowSortedNumbersBox(row);
                if (IsPositionCountQueryComboIndex(comboIndex)) {
                    UpdateFunctionNumberCountQueryRows();
                }
                return;
            }
            if (mode == StatsRowMode.Function)
            {
                int minB = StatsAnalysis.MinBallNumber(lotteryCode);
                int maxB = StatsAnalysis.MaxBallNumber(lotteryCode);
                string[] funcRes;
                // In chase mode Function rows have no statistics of their own. They are always
                // blanked and their boxes cleared.
                if (IsChaseNumberQueryComboIndex(comboIndex)) {
                    for (int k = 0; k < 10; k++) { grid.Rows[row.RowIndex].Cells[k].Value = "--"; }
                    grid.InvalidateRow(row.RowIndex);
                    if (row.SortedNumbersBox != null) { row.SortedNumbersBox.Text = ""; }
                    if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; }
                    return;
                }
                if (IsLinkedNumberQueryComboIndex(comboIndex)) {
                    // In linked mode the streak length comes from the row index, not from any text
                    // box.
                    int streakLen = GetLinkedQueryFunctionRowStreakLength(row.RowIndex);
                    funcRes = StatsAnalysis.CalcLinkedStreakTierDisplay(rowSubset, streakLen, lotteryCode);
                } else if (IsRecentNumberQueryComboIndex(comboIndex)) {
                    // Here the position box is read within the ball-number range, not the position
                    // range.
                    int queryPos = ReadIssueText(row.PositionBox, minB, minB, maxB);
                    funcRes = StatsAnalysis.CalcNumberFollowDisplay(rowSubset, queryPos, lotteryCode);
                } else if (IsDynamicNumberQueryComboIndex(comboIndex)) {
                    int dynPos = ReadIssueText(row.PositionBox, minB, minB, maxB);
                    funcRes = StatsAnalysis.CalcNumberDynamicDisplay(rowSubset, dynPos, lotteryCode);
                } else {
                    // Position query mode always uses row index + 1. Other modes parse the visible
                    // position box, where "0" means 10 when there are at least ten positions.
                    int funcPositionFallback = IsPositionQueryComboIndex(comboIndex)
                        ? (row.RowIndex + 1)
                        : ResolvePositionFromDisplayBox(row.PositionBox, row.RowIndex, StatsAnalysis.MaxPosition(lotteryCode));
                    funcRes = ResolvePositionQueryDisplay(rowSubset, funcPositionFallback, lotteryCode, comboIndex);
                }
                for (int k = 0; k < 10; k++) { grid.Rows[row.RowIndex].Cells[k].Value = funcRes[k]; }
            }
            // Shared tail reached by Cycle and Function rows, and by rows whose mode matches none
            // of the branches above. Those rows only get invalidated and have their boxes
            // refreshed.
            grid.InvalidateRow(row.RowIndex);
            if (IsLinkedNumberQueryComboIndex(comboIndex)) {
                UpdateLinkedRowSortedNumbersBox(row, rowSubset, lotteryCode);
            } else if (IsChaseNumberQueryComboIndex(comboIndex)) {
                UpdateChaseRowSortedNumbersBox(row, rowSubset, lotteryCode);
            } else {
                UpdateRowSortedNumbersBox(row);
            }
        }

        /// <summary>追号：沿用通用的排序号码框更新。</summary>
        private void UpdateChaseRowSortedNumbersBox(StatsRowUi row, List<DrawRecord> subset, string lotteryCode) {
            // Chase rows reuse the grid-based box update, which works only from the cells already
            // written to the row.
            UpdateRowSortedNumbersBox(row);
        }


        /// <summary>最近号码：从起始位置收集不重复号码，填入表格行并更新左右号码框。</summary>
        private void UpdateRecentStatsRow(StatsRowUi row, DataGridView grid, string lotteryCode) {
            if (grid == null || row == null || row.RowIndex < 0 || row.RowIndex >= grid.Rows.Count) {
                return;
            }
            // A missing display list is treated as empty, which leads to the blanked row below.
            List<DrawRecord> src = _listDisplayRecords ?? new List<DrawRecord>();
            int maxPos = StatsAnalysis.MaxPosition(lotteryCode);
            int startPos;
            if (row.Mode == StatsRowMode.Number) {
                // Number rows read the start position from the number box, falling back to their
                // row position. Function rows use the visible position box. Every other mode
                // starts at position 1.
                startPos = ReadIssueText(row.NumberBox, row.RowIndex + 1, 1, maxPos);
            } else if (row.Mode == StatsRowMode.Function) {
                startPos = ResolvePositionFromDisplayBox(row.PositionBox, row.RowIndex, maxPos);
            } else {
                startPos = 1;
            }
            // The required count is read with 8 as the fallback argument. Any non-positive result
            // becomes 10.
            int maxNumbers = ReadRecentRequiredNumberCount(row, 8);
            if (maxNumbers <= 0) {
                maxNumbers = 10;
            }
            // The row is blanked when there are no records or the start position lies outside 1
            // through the maximum position.
            if (src.Count == 0 || startPos < 1 || startPos > maxPos) {
                for (int k = 0; k < 10; k++) { grid.Rows[row.RowIndex].Cells[k].Value = "--"; }
                grid.InvalidateRow(row.RowIndex);
                if (row.SortedNumbersBox != null) { row.SortedNumbersBox.Text = ""; }
                if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; }
                return;
            }
            // Both the unique numbers and the cell strings are computed from the same source,
            // start position and count. The cells show the strings, and the boxes show the
            // numbers.
            List<int> uniqueNumbers = StatsAnalysis.CollectRecentTrackUniqueNumbers(src, startPos, maxNumbers, lotteryCode);
            string[] disp = StatsAnalysis.CalcRecentTrackQueryGridDisplay(src, startPos, maxNumbers, lotteryCode);
            for (int k = 0; k < 10; k++) { grid.Rows[row.RowIndex].Cells[k].Value = disp[k]; }
            grid.InvalidateRow(row.RowIndex);
            UpdateRecentRowNumbersBoxFromUnique(row, uniqueNumbers, lotteryCode);
        }

        /// <summary>
        /// Shows the unique recent numbers in their collected order and puts every other ball into
        /// the hidden box. With balls 1 to 10 and unique numbers 3, 10, 1, the shown box reads
        /// "301" and the hidden box reads "2456789".
        /// </summary>
        private void UpdateRecentRowNumbersBoxFromUnique(StatsRowUi row, List<int> uniqueNumbers, string lotteryCode) {
            if (row == null || row.SortedNumbersBox == null) { return; }
            if (uniqueNumbers == null || uniqueNumbers.Count == 0) {
                row.SortedNumbersBox.Text = "";
                if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; }
                return;
            }
            int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
            HashSet<int> recentSet = new HashSet<int>(uniqueNumbers);
            row.SortedNumbersBox.Text = string.Concat(uniqueNumbers.Select(FormatFunctionBallDigit));
            // The hidden box is optional. Without it only the shown text is set.
            if (row.HiddenNumbersBox == null) { return; }
            List<int> hidden = new List<int>();
            for (int n = minBall; n <= maxBall; n++) {
                if (!recentSet.Contains(n)) { hidden.Add(n); }
            }
            row.HiddenNumbersBox.Text = string.Concat(hidden.Select(FormatFunctionBallDigit));
        }

        /// <summary>左“排序的数字”子文本框：从表格 10 列读取有效值，按隐藏数拆分到左右两框。</summary>
        private void UpdateRowSortedNumbersBox(StatsRowUi row) {
            // Rebuilds both boxes from the row's ten grid cells, so it must run after the cells
            // are filled.
            if (row == null || row.SortedNumbersBox == null) { return; }
            // The section's own combo takes precedence over the global index, so a section is read
            // using its own selection.
            int comboIndex = row.Section != null && row.Section.FunctionQueryCombo != null
                ? row.Section.FunctionQueryCombo.SelectedIndex
                : GetFunctionQueryComboIndex();
            // Dynamic mode has its own split rule, driven by a before/after window instead of the
            // hide-count box.
            if (IsDynamicNumberQueryComboIndex(comboIndex)) {
                UpdateDynamicNumberSortedNumbersBox(row);
                return;
            }
            DataGridView grid = row.Grid ?? row.Section.Grid;
            if (grid == null) {
                row.SortedNumbersBox.Text = "";
                if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; }
                return;
            }
            List<int> allNums = new List<int>();
            for (int k = 0; k < 10; k++) {
                // Each cell contributes the integer on its first non-empty line. "--" cells and
                // unparsable text are skipped, and numbers keep column order; nothing here sorts
                // them.
                string cell = Convert.ToString(grid.Rows[row.RowIndex].Cells[k].Value ?? "");
                if (cell == "--") { continue; }
                // 儲存格可能是多行，只取第一行号码再解析
                string firstLine = cell.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (firstLine == null) { continue; }
                int num;
                if (int.TryParse(firstLine.Trim(), out num)) { allNums.Add(num); }
            }
            if (allNums.Count == 0) {
                row.SortedNumbersBox.Text = "";
                if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; }
                return;
            }
            // The first hideCount numbers in column order go to the hidden box and the rest to the
            // shown box. For cells 7, 3, 5, 1 and a hide count of 1, the hidden box shows "7" and
            // the shown box shows "351".
            int hideCount = ReadIssueText(row.HideCountBox, 0, 0, 9);
            if (hideCount > allNums.Count) { hideCount = allNums.Count; }
            IEnumerable<int> hidden = allNums.Take(hideCount);
            IEnumerable<int> shown = allNums.Skip(hideCount);
            row.SortedNumbersBox.Text = string.Concat(shown.Select(FormatFunctionBallDigit));
            if (row.HiddenNumbersBox != null) {
                row.HiddenNumbersBox.Text = string.Concat(hidden.Select(FormatFunctionBallDigit));
            }
        }

        /// <summary>
        /// Like the generic box update, but a cell reading "0" counts as ball 10 and non-positive
        /// values are dropped. A before or after value of -1 means the window is looked up from the
        /// row's dynamic state.
        /// </summary>
        private void UpdateDynamicNumberSortedNumbersBox(StatsRowUi row, int before = -1, int after = -1) {
            if (row == null || row.SortedNumbersBox == null) { return; }
            DataGridView grid = row.Grid ?? (row.Section != null ? row.Section.Grid : null);
            if (grid == null || row.RowIndex < 0 || row.RowIndex >= grid.Rows.Count) {
                row.SortedNumbersBox.Text = "";
                if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; }
                return;
            }
            List<int> allNums = new List<int>();
            for (int k = 0; k < 10; k++) {
                string cell = Convert.ToString(grid.Rows[row.RowIndex].Cells[k].Value ?? "");
                if (cell == "--") { continue; }
                string firstLine = cell.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (firstLine == null) { continue; }
                string ballText = firstLine.Trim();
                if (ballText == "0") {
                    allNums.Add(10);
                    continue;
                }
                int num;
                if (int.TryParse(ballText, out num) && num > 0) { allNums.Add(num); }
            }
            if (allNums.Count == 0) {
                row.SortedNumbersBox.Text = "";
                if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; }
                return;
            }
            if (before < 0 || after < 0) {
                // The window comes from the row's miss streak and scheme order combined with the
                // current before and after settings.
                StatsAnalysis.GetDynamicNumberWindowByOrder(row.DynamicMissStreak, row.DynamicSchemeOrder, GetDynamicBeforeSettings(), GetDynamicAfterSettings(), out before, out after);
            }
            // The last before + 1 + after numbers go to the hidden box, capped at the number
            // available. For example, 10 numbers with before 2 and after 3 put the first 4 in the
            // shown box and the last 6 in the hidden box.
            int showCount = before + 1 + after;
            int hideCount = showCount;
            if (hideCount > allNums.Count) { hideCount = allNums.Count; }
            // This guards against a negative window size, which would make Take and Skip split the
            // list wrongly.
            if (hideCount < 0) { hideCount = 0; }
            int shownCount = allNums.Count - hideCount;
            if (shownCount < 0) { shownCount = 0; }
            // A read-only hide box displays the window size. _suppressDynamicHideCountSync is
            // raised only for the duration of the write, and the finally block lowers it even if
            // the assignment throws.
            if (row.HideCountBox != null && row.HideCountBox.ReadOnly) {
                string txt = showCount.ToString();
                if (row.HideCountBox.Text != txt) {
                    _suppressDynamicHideCountSync = true;
                    try { row.HideCountBox.Text = txt; }
                    finally { _suppressDynamicHideCountSync = false; }
                }
            }
            IEnumerable<int> shown = allNums.Take(shownCount);
            IEnumerable<int> hidden = allNums.Skip(shownCount);
            row.SortedNumbersBox.Text = string.Concat(shown.Select(FormatFunctionBallDigit));
            if (row.HiddenNumbersBox != null) {
                string hiddenStr = string.Concat(hidden.Select(FormatFunctionBallDigit));
                // The center digit is searched for in the hidden string, with the before offset as
                // the preferred index.
                int centerIdxHid = ResolveDynamicCenterDigitIndex(hiddenStr, before, row.DynamicLastCenter);
                SetHiddenNumbersPlainText(row, hiddenStr, centerIdxHid);
            }
        }

        /// <summary>
        /// 设定「隐藏数字」文本与中心位。aiStyled 时文字为蓝色，
        /// arenaStyled 时为绿色，否则为黑色。
        /// </summary>
        private static void SetHiddenNumbersPlainText(StatsRowUi row, string showText, int centerIndex = -1, bool aiStyled = false, bool arenaStyled = false) {
            // The center index is stored on the row. DynamicDisplayedEightCodes keeps the text
            // only when it is exactly eight characters long; any other length stores an empty
            // string.
            if (row == null || row.HiddenNumbersBox == null) { return; }
            showText = showText ?? "";
            row.DynamicCenterDigitIndex = centerIndex;
            row.DynamicDisplayedEightCodes = showText.Length == 8 ? showText : "";
            if (aiStyled) {
                row.HiddenNumbersBox.ForeColor = Color.FromArgb(0, 70, 160);
            } else if (arenaStyled) {
                row.HiddenNumbersBox.ForeColor = Color.FromArgb(16, 128, 88);
            } else {
                row.HiddenNumbersBox.ForeColor = Color.Black;
            }
            if (row.HiddenNumbersBox.Text != (showText ?? "")) {
                row.HiddenNumbersBox.Text = showText ?? "";
            }
            // Only a CenterHighlightTextBox receives the center index. A plain TextBox just gets
            // the text and the color.
            CenterHighlightTextBox hb = row.HiddenNumbersBox as CenterHighlightTextBox;
            if (hb != null) {
                hb.CenterDigitIndex = centerIndex;
            }
        }

        /// <summary>动态数字隐藏码框中心位：优先取 before 所在位置，若该位不是中心码则取中心码首次出现的位置。</summary>
        private static int ResolveDynamicCenterDigitIndex(string showText, int before, int centerBall) {
            // Example: text "358027", before 2 and center ball 10 give the digit "0". Index 2
            // holds "8", so the first "0" at index 3 is returned.
            showText = showText ?? "";
            // Empty text has no digit to mark, so -1 is returned.
            if (showText.Length == 0) { return -1; }
            int idx = before;
            if (idx < 0) { idx = 0; }
            if (idx >= showText.Length) { idx = showText.Length - 1; }
            // With no center ball, the before offset clamped into the text's range is returned,
            // for example before 9 on six characters gives 5.
            if (centerBall <= 0) { return idx; }
            string ct = FormatFunctionBallDigit(centerBall);
            if (idx >= 0 && idx < showText.Length && showText[idx].ToString() == ct) {
                return idx;
            }
            int found = showText.IndexOf(ct, StringComparison.Ordinal);
            if (found < 0) { return idx; }
            return found;
        }


        /// <summary>
        /// 左框显示「排序的数字」、右框显示连数标签。
        /// 功能行按该行的连数筛选号码；其余行取最大连数的号码，右框显示「N连」。
        /// </summary>
        private void UpdateLinkedRowSortedNumbersBox(StatsRowUi row, List<DrawRecord> subset, string lotteryCode) {
            // Linked statistics need at least two draws. Fewer draws clear both boxes.
            if (row == null || row.SortedNumbersBox == null) { return; }
            if (subset == null || subset.Count < 2) {
                row.SortedNumbersBox.Text = ""; 
                if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; }
                return;
            }
            // For Function rows the right box always shows the row's streak label, even when the
            // left box ends up empty.
            if (row.Mode == StatsRowMode.Function) {
                int streakLen = GetLinkedQueryFunctionRowStreakLength(row.RowIndex);
                if (row.HiddenNumbersBox != null) {
                    row.HiddenNumbersBox.Text = FormatLinkedQueryRowStreakLabel(row.RowIndex);
                }
                // Streak lengths below 2 leave the left box empty.
                if (streakLen < 2) {
                    row.SortedNumbersBox.Text = "";
                    return;
                }
                List<int> filtered = new List<int>();
                // Columns 0 to 9 are mapped to ball numbers. A ball qualifies when its
                // streak-count items contain the row's exact streak length with a positive count.
                for (int c = 0; c < 10; c++) {
                    int num = StatsAnalysis.BallNumberAtColumn(c, lotteryCode);
                    List<KeyValuePair<int, int>> itemsF = StatsAnalysis.BuildLinkedStreakCountItems(subset, num, lotteryCode);
                    foreach (KeyValuePair<int, int> kv in itemsF) {
                        if (kv.Key == streakLen && kv.Value > 0) {
                            filtered.Add(num);
                            break;
                        }
                    }
                }
                filtered.Sort();
                if (filtered.Count == 0) {
                    row.SortedNumbersBox.Text = "";
                    return;
                }
                // The hide count drops the smallest numbers after sorting. Those numbers are not
                // shown anywhere, because the right box holds the label.
                int hideCountF = ReadIssueText(row.HideCountBox, 0, 0, 9);
                if (hideCountF > filtered.Count) { hideCountF = filtered.Count; }
                row.SortedNumbersBox.Text = string.Concat(filtered.Skip(hideCountF).Select(FormatFunctionBallDigit));
                return;
            }
            // Other rows collect every ball whose longest streak equals the overall maximum of at
            // least 2. For streaks 3, 5 and 5, the maximum is 5 and both balls with streak 5 are
            // kept.
            int maxStreak = 0;
            List<int> maxNums = new List<int>();
            for (int c = 0; c < 10; c++) {
                int num = StatsAnalysis.BallNumberAtColumn(c, lotteryCode);
                int streak = StatsAnalysis.GetMaxLinkedStreak(subset, num, lotteryCode);
                if (streak >= 2) {
                    if (streak > maxStreak) {
                        maxStreak = streak;
                        maxNums.Clear();
                        maxNums.Add(num);
                    } else if (streak == maxStreak) {
                        maxNums.Add(num);
                    }
                }
            }
            maxNums.Sort();
            if (maxNums.Count == 0) {
                row.SortedNumbersBox.Text = ""; 
                if (row.HiddenNumbersBox != null) { row.HiddenNumbersBox.Text = ""; } 
                return; 
            }
            int hideCount = ReadIssueText(row.HideCountBox, 0, 0, 9);
            if (hideCount > maxNums.Count) { hideCount = maxNums.Count; }
            // As with Function rows, the first hideCount sorted numbers are dropped from the
            // display.
            row.SortedNumbersBox.Text = string.Concat(maxNums.Skip(hideCount).Select(FormatFunctionBallDigit));
            if (row.HiddenNumbersBox != null) {
                // The right box shows the maximum streak followed by the Chinese character for
                // "consecutive", for example "5连".
                row.HiddenNumbersBox.Text = maxStreak.ToString() + "连";
            }
        }

        private static string FormatFunctionBallDigit(int number) {
            // Only 10 is remapped, to "0". Zero and negative values keep their own digits.
            return number == 10 ? "0" : number.ToString();
        }

        private static string FormatPositionDisplayNumber(int position1Based) {
            // Non-positive positions render as empty, and position 10 renders as "0".
            if (position1Based <= 0) { return ""; }
            return position1Based == 10 ? "0" : position1Based.ToString();
        }

        private static int ResolvePositionFromDisplayBox(TextBox box, int rowIndex, int maxPosition) {
            // A hidden or missing box, or text that is not a valid position, falls back to row
            // index + 1. With row index 2, text "12" and a maximum position of 10, the result is
            // 3.
            if (box == null || !box.Visible) { return rowIndex + 1; }
            string t = (box.Text ?? "").Trim();
            // "0" means position 10 only when the lottery has at least ten positions. Otherwise it
            // falls through to the range check and is rejected.
            if (t == "0" && maxPosition >= 10) { return 10; }
            int n;
            if (int.TryParse(t, out n) && n >= 1 && n <= maxPosition) { return n; }
            return rowIndex + 1;
        }

        /// <summary>
        /// Accepts 1 to 10, with "0" read as 10. Empty, non-numeric or out-of-range text returns
        /// false with ballNum set to 0.
        /// </summary>
        private static bool TryParseFunctionBallDigit(string text, out int ballNum) {
            ballNum = 0;
            text = (text ?? "").Trim();
            if (text.Length == 0) { return false; }
            if (text == "0") { ballNum = 10; return true; }
            int value;
            if (!int.TryParse(text, out value) || value < 1 || value > 10) { return false; }
            ballNum = value;
            return true;
        }

        /// <summary>收集可见查号码行在当前页签下保存的期数。</summary>
        private int[] CollectNumberQueryIssueCounts() {
            // One stored count per visible top Number row, with 120 as the default for the current
            // tab and row. When no row qualifies, 40, 80 and 120 are returned.
            List<int> counts = new List<int>();
            int comboIndex = GetFunctionQueryComboIndex();
            if (_numberQuerySection != null) {
                foreach (StatsRowUi r in _numberQuerySection.Rows) {
                    if (r.Mode != StatsRowMode.Number || !IsVisibleNumberQueryTopRow(r)) { continue; }
                    counts.Add(GetStoredTabIssueCount(comboIndex, r.RowIndex, 120));
                }
            }
            if (counts.Count == 0) { return new[] { 40, 80, 120 }; }
            return counts.ToArray();
        }

        /// <summary>
        /// Same as the number-row version, but rows must also have an issue box and the stored
        /// default is 40.
        /// </summary>
        private int[] CollectPositionQueryIssueCounts() {
            List<int> counts = new List<int>();
            int comboIndex = GetFunctionQueryComboIndex();
            if (_numberQuerySection != null) {
                foreach (StatsRowUi r in _numberQuerySection.Rows) {
                    if (r.Mode == StatsRowMode.Number && r.IssueBox != null && IsVisibleNumberQueryTopRow(r)) {
                        counts.Add(GetStoredTabIssueCount(comboIndex, r.RowIndex, 40));
                    }
                }
            }
            if (counts.Count == 0) { return new[] { 40, 80, 120 }; }
            return counts.ToArray();
        }

        /// <summary>
        /// 依目前下拉菜单模式决定统计行读取期号来源。
        /// </summary>
        private int ResolveStatsRowIssueCount(StatsRowUi row, int comboIndex) {
            // The first matching rule wins. AI data mode applies when the passed index is AI data,
            // or when the global index is AI data and the passed index is AI-like.
            if (row == null) { return 120; }
            if (IsAiDataQueryComboIndex(comboIndex) || (IsAiDataQueryComboIndex(GetFunctionQueryComboIndex()) && IsSmartAiLikeQueryComboIndex(comboIndex))) {
                return GetAiDataHistoryIssueCount();
            }
            // Function rows in AI-like modes use the smart-AI count for their bottom-row position,
            // resolved as a number or a position depending on the smart-AI query mode.
            if (row.Mode == StatsRowMode.Function && IsSmartAiLikeQueryComboIndex(comboIndex)) {
                return IsSmartAiNumberQueryMode()
                    ? ResolveSmartAiIssueCountForNumber(GetSmartAiBottomRowPosition(row))
                    : ResolveSmartAiIssueCountForPosition(GetSmartAiBottomRowPosition(row));
            }
            if (row.Mode == StatsRowMode.Function) {
                // For index 1 and for the position-count and both switch tabs, Function rows use
                // the position-query count for position row index + 1, defaulting to 40.
                if (comboIndex == 1 || IsPositionCountQueryComboIndex(comboIndex) || IsAutoSwitchQueryComboIndex(comboIndex) || IsPosChaseSwitchQueryComboIndex(comboIndex)) {
                    return GetPositionQueryIssueCount(row.RowIndex + 1, 40, comboIndex);
                }
            }
            // In tabs synced to the number query, the Function row's position box is read as a
            // ball number and matched against the number rows.
            if (row.Mode == StatsRowMode.Function && UsesNumberQueryBottomSync(comboIndex)) {
                ProfileConfig p = CurrentProfile();
                string lc = p != null ? p.LotteryCode : "";
                int minB = StatsAnalysis.MinBallNumber(lc);
                int maxB = StatsAnalysis.MaxBallNumber(lc);
                int queryPos = ReadIssueText(row.PositionBox, row.RowIndex + 1, minB, maxB);
                return GetNumberQueryIssueCount(queryPos, 40, comboIndex);
            }
            // Number rows in smart-AI number mode use their own issue box, with a fallback of 40.
            if (row.Mode == StatsRowMode.Number && IsSmartAiLikeQueryComboIndex(comboIndex) && IsSmartAiNumberQueryMode()) {
                return ReadStatsRowIssueCount(row, 40);
            }
            // Number rows in auto-switch or smart-AI position mode treat their number box as a
            // position and pass their own count as the default.
            if (row.Mode == StatsRowMode.Number && (IsAutoSwitchQueryComboIndex(comboIndex) || (IsSmartAiLikeQueryComboIndex(comboIndex) && IsSmartAiPositionQueryMode()))) {
                ProfileConfig p = CurrentProfile();
                string lc = p != null ? p.LotteryCode : "";
                int queryPos = ReadIssueText(row.NumberBox, row.RowIndex + 1, 1, StatsAnalysis.MaxPosition(lc));
                return GetPositionQueryIssueCount(queryPos, ReadStatsRowIssueCount(row, 40), comboIndex);
            }
            // Otherwise the row's own issue box is used, with a fallback of 40 for Function rows
            // and 120 for all other modes.
            return ReadStatsRowIssueCount(row, row.Mode == StatsRowMode.Function ? 40 : 120);
        }

        /// <summary>
        /// Returns the count of the first visible Number row whose number equals queryNum. If none
        /// matches, it returns the first visible row's count, and otherwise the default. A queryNum
        /// outside the lottery's ball range returns the default immediately.
        /// </summary>
        private int GetNumberQueryIssueCount(int queryNum, int defaultValue, int tabIndex = -1) {
            if (tabIndex < 0) { tabIndex = GetFunctionQueryComboIndex(); }
            if (_numberQuerySection == null) { return defaultValue; }
            ProfileConfig p = CurrentProfile();
            string lc = p != null ? p.LotteryCode : "";
            int minB = StatsAnalysis.MinBallNumber(lc);
            int maxB = StatsAnalysis.MaxBallNumber(lc);
            if (queryNum < minB || queryNum > maxB) { return defaultValue; }
            int? fallback = null;
            foreach (StatsRowUi r in _numberQuerySection.Rows) {
                if (r.Mode != StatsRowMode.Number || r.NumberBox == null || r.IssueBox == null) { continue; }
                if (!IsVisibleNumberQueryTopRow(r)) { continue; }
                int n = ReadIssueText(r.NumberBox, minB, minB, maxB);
                int c = ReadStatsRowIssueCount(r, defaultValue);
                // The first visible row's count is remembered so an unmatched number still gets a
                // count from the grid rather than the default.
                if (!fallback.HasValue) { fallback = c; }
                if (n == queryNum) { return c; }
            }
            return fallback ?? defaultValue;
        }
    }
}
