/*
 * Keeps a smart-monitor area of the statistics panel in step with scheme rows read from a bound
 * external window, and falls back to numbers worked out from the latest draw when no rows can be
 * read. UpdateSmartMonitorSchemePanels reads three ranked tiers into _smartMonitorLastSchemeRows.
 * SyncSmartMonitorFromExternalWindow then pushes the second tier into the function grid, counts
 * hits, and stores a handle-plus-issue key so repeat calls for the same window and draw are
 * skipped. Alongside this, the code builds rows for detached output-query windows, sizes and
 * owner-draws the draw list with coloured balls, creates the statistics sections, and maps
 * function-query combo indices to query kinds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text;
using System.Windows.Forms;
using System.Windows.Automation;

namespace LotteryMonitor;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Refreshes the bound-window label, the status line and the enable checkbox. It does nothing
    /// unless the panel exists and the current function-query tab is a smart-monitor one.
    /// </summary>
    private void UpdateSmartMonitorPanel()
    {
        if (_positionSection?.SmartMonitorPanel == null || !IsSmartMonitorQueryComboIndex(GetFunctionQueryComboIndex()))
            return;

        // 绑定窗口
        ResolveBoundExternalWindow();
        // The suffix reads as connected when a window handle resolved. When none did, it stays
        // empty only if the hint is the not-yet-bound text, and otherwise reports the window as
        // not found.
        string boundHint = GetBoundWindowHintText(_appSettings);
        string boundDisplay = _boundExternalWindowHandle != IntPtr.Zero
            ? "（已连接）"
            : (boundHint == "尚未绑定" ? "" : "（未找到）");
        if (_positionSection.SmartMonitorBoundLabel != null)
            _positionSection.SmartMonitorBoundLabel.Text = "绑定窗口：" + boundHint + boundDisplay;

        // 状态行：运行状态 + 最新期 + 命中
        string currentIssue = (_listDisplayRecords != null && _listDisplayRecords.Count > 0)
            ? (_listDisplayRecords[0].DrawNumber ?? "-")
            : "-";
        // Hits are shown as hits/tracked, for example 3/10, and as "-" until a sync has tracked at
        // least one row.
        string hitInfo = _smartMonitorLastTrackCount > 0
            ? (_smartMonitorLastHitCount + "/" + _smartMonitorLastTrackCount)
            : "-";
        // Missing settings count as enabled, so the label reads as running before settings are
        // loaded.
        bool enabled = _appSettings == null || _appSettings.SmartMonitorEnabled;
        if (_positionSection.SmartMonitorStatusLabel != null)
        {
            _positionSection.SmartMonitorStatusLabel.Text =
                (enabled ? "监控：运行中" : "监控：已暂停") +
                "  |  最新期：" + currentIssue +
                "  |  命中：" + hitInfo;
            _positionSection.SmartMonitorStatusLabel.ForeColor = enabled
                ? Color.FromArgb(16, 128, 88)
                : Color.FromArgb(120, 120, 120);
        }

        // 同步复选框勾选状态
        if (_positionSection.SmartMonitorEnabledBox != null
            && _appSettings != null
            && _positionSection.SmartMonitorEnabledBox.Checked != _appSettings.SmartMonitorEnabled)
        {
            // Written only on a mismatch, so the box follows changes made to the setting
            // elsewhere.
            _positionSection.SmartMonitorEnabledBox.Checked = _appSettings.SmartMonitorEnabled;
        }
    }

    /// <summary>
    /// Returns true when external rows were applied, or when the same window and issue were already
    /// applied. In the local fallback it returns whether any query records exist. The scheme panels
    /// are refreshed first because that call is what fills _smartMonitorLastSchemeRows.
    /// </summary>
    private bool SyncSmartMonitorFromExternalWindow(bool force = false)
    {
        if (!IsClientLicenseAllowed())
        {
            UpdateSmartMonitorSchemePanels(force: true, statusHint: "未激活或已到期");
            return false;
        }

        // Cleared up front so that every early exit below leaves the flag false.
        _smartMonitorExternalApplied = false;
        int comboIndex = GetFunctionQueryComboIndex();
        if (!IsSmartMonitorQueryComboIndex(comboIndex))
            return false;

        if (_appSettings == null || !_appSettings.SmartMonitorEnabled)
        {
            UpdateSmartMonitorSchemePanels(force: true, statusHint: "监控已暂停");
            return false;
        }

        ResolveBoundExternalWindow();
        string currentIssue = (_listDisplayRecords != null && _listDisplayRecords.Count > 0)
            ? (_listDisplayRecords[0].DrawNumber ?? "")
            : "";
        // The key joins the window handle and the newest draw number. A new draw or a different
        // window therefore forces a re-read even when force is false.
        string syncKey = _boundExternalWindowHandle + "|" + currentIssue;
        if (!force && syncKey == _smartMonitorLastSyncKey)
        {
            _smartMonitorExternalApplied = true;
            return true;
        }

        UpdateSmartMonitorSchemePanels(force: true);

        // Only tier index 1, the second of the three tiers read by UpdateSmartMonitorSchemePanels,
        // drives the function grid.
        var rows = _smartMonitorLastSchemeRows[1];
        string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
        var records = GetStatsQueryRecords();
        int[] beforeArr = GetDynamicBeforeSettings();
        int[] afterArr = GetDynamicAfterSettings();

        // Without external rows, the second-tier window is computed locally. The hit counters
        // reset to zero, so the status shows "-".
        if (rows == null || rows.Count == 0)
        {
            ApplyLocalSmartMonitorSchemeToFunctionGrid(1, records, lotteryCode, beforeArr, afterArr);
            _smartMonitorLastSyncKey = syncKey;
            _smartMonitorExternalApplied = false;
            _smartMonitorLastHitCount = 0;
            _smartMonitorLastTrackCount = 0;
            SetDynamicStatusText("本地推演", busy: false);
            UpdateSmartMonitorPanel();
            return records != null && records.Count > 0;
        }

        // A hit is counted per row with IsExternalSchemeHit. The track count is every row read,
        // hit or not.
        int hits = 0;
        foreach (var er in rows)
            if (IsExternalSchemeHit(er))
                hits++;
        _smartMonitorLastHitCount = hits;
        _smartMonitorLastTrackCount = rows.Count;

        foreach (var er in rows)
        {
            // Rows whose rank has no matching function row, because it is outside 1..10 or not in
            // the second grid, are skipped.
            StatsRowUi row = FindDynamicFunctionRowByRank(er.Rank);
            if (row == null)
                continue;
            // Round minus one is clamped into 0..2. Round 1 gives 0, round 3 gives 2, round 6
            // still gives 2, and round 0 or below gives 0.
            row.DynamicMissStreak = Math.Max(0, Math.Min(2, er.Round - 1));
            ApplyExternalSchemeNumbersToRow(row, er, lotteryCode);
        }

        _smartMonitorLastSyncKey = syncKey;
        _smartMonitorExternalApplied = true;
        SetDynamicStatusText("读取完成", busy: false);
        // The status line is rewritten with the running text because reaching this point means
        // monitoring is enabled. It uses this sync's counts.
        if (_positionSection?.SmartMonitorStatusLabel != null)
        {
            string issueText = (_listDisplayRecords != null && _listDisplayRecords.Count > 0)
                ? (_listDisplayRecords[0].DrawNumber ?? "-")
                : "-";
            _positionSection.SmartMonitorStatusLabel.Text =
                "监控：运行中"
                + "  |  最新期：" + issueText
                + "  |  命中：" + hits + "/" + rows.Count;
        }
        return true;
    }

    /// <summary>
    /// For each of three tiers (rank 1..3), reads scheme rows from the bound window and fills that
    /// tier's issue box and ten-position grid. The rows are cached per tier in
    /// _smartMonitorLastSchemeRows, or null when the read failed.
    /// </summary>
    private void UpdateSmartMonitorSchemePanels(bool force = false, string statusHint = null)
    {
        if (_positionSection?.SmartMonitorSchemePanel == null
            || _positionSection.SmartMonitorSchemeIssueBoxes == null
            || _positionSection.SmartMonitorSchemeGrids == null
            || !IsSmartMonitorQueryComboIndex(GetFunctionQueryComboIndex()))
            return;

        ResolveBoundExternalWindow();

        string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
        var records = GetStatsQueryRecords();
        string currentIssue = (records != null && records.Count > 0)
            ? (records[0].DrawNumber ?? "-")
            : "-";
        int[] beforeArr = GetDynamicBeforeSettings();
        int[] afterArr = GetDynamicAfterSettings();
        EnsureDynamicSharedSchemeOrder();
        var schemeOrder = _dynamicSharedSchemeOrder;

        bool enabled = _appSettings == null || _appSettings.SmartMonitorEnabled;
        bool boundOk = _boundExternalWindowHandle != IntPtr.Zero;

        for (int tier = 0; tier < 3; tier++)
        {
            int rank = tier + 1;
            TextBox issueBox = _positionSection.SmartMonitorSchemeIssueBoxes[tier];
            DataGridView grid = _positionSection.SmartMonitorSchemeGrids[tier];
            List<ExternalSchemeRow> rows = null;
            // The read is attempted only when monitoring is enabled and a handle resolved.
            // Otherwise the short-circuit leaves rows null and readOk false.
            bool readOk = enabled
                && boundOk
                && ExternalSchemeReader.TryReadSchemeRows(_boundExternalWindowHandle, rank, out rows, out string schemeErr);
            _smartMonitorLastSchemeRows[tier] = readOk ? rows : null;

            string showIssue = currentIssue;
            // When nothing was read, the issue box shows "-" in every case but one. That case is
            // monitoring enabled, no status hint and no bound window, which shows the local newest
            // draw number.
            if (!readOk || rows == null || rows.Count == 0)
            {
                showIssue = !string.IsNullOrEmpty(statusHint) ? "-"
                    : !enabled ? "-"
                    : boundOk ? "-"
                    : currentIssue;
            }
            else
            {
                // With rows present, the external latest issue replaces the local one unless it is
                // blank.
                string externalIssue = ExternalSchemeReader.GetLatestIssue(rows);
                if (!string.IsNullOrWhiteSpace(externalIssue))
                    showIssue = externalIssue;
            }

            if (issueBox != null)
                issueBox.Text = showIssue;

            // Positions 1..10 map to grid rows 0..9, and column 1 holds the number text.
            for (int pos = 1; pos <= 10; pos++)
            {
                string nums = "";
                if (readOk && rows != null)
                {
                    ExternalSchemeRow er = null;
                    // The first external row whose Rank equals the position wins. A missing rank
                    // leaves the cell empty.
                    foreach (var r in rows)
                    {
                        if (r.Rank == pos)
                        {
                            er = r;
                            break;
                        }
                    }
                    if (er != null)
                        nums = FormatExternalSchemeNumber(er.Numbers);
                }
                else if (enabled && records != null && records.Count > 0)
                {
                    // When the read failed, the cell is built locally from the newest ball at that
                    // position, using this tier's window. A ball of 0 or less leaves the cell
                    // empty.
                    int ball = GetLatestBallAtPosition(records, pos, lotteryCode);
                    if (ball > 0)
                        nums = BuildDynamicSchemeNumberString(
                            ball, tier, schemeOrder, beforeArr, afterArr, lotteryCode);
                }
                // Positions beyond the grid's row count are skipped.
                if (grid != null && pos - 1 < grid.Rows.Count)
                    grid.Rows[pos - 1].Cells[1].Value = nums;
            }
        }
    }

    /// <summary>
    /// Reduces scheme text to its digits, so "01 05 09" becomes "010509". Text with no digits is
    /// returned trimmed, and null becomes empty.
    /// </summary>
    private static string FormatExternalSchemeNumber(string numbers)
    {
        string digits = ExtractDigits(numbers);
        if (string.IsNullOrEmpty(digits))
            return (numbers ?? "").Trim();
        return digits;
    }

    /// <summary>
    /// Builds one tier's digit string. The tier's before and after counts give a window of
    /// before+1+after, and the last that many of the sequence's first ten entries are kept. For
    /// example, before 2 and after 3 give length 6 and startIndex 4, so entries 4 to 9 are used. A
    /// window of 10 or more starts at 0.
    /// </summary>
    private static string BuildDynamicSchemeNumberString(int centerBall, int tierIndex,
        int[] schemeOrder, int[] beforeArr, int[] afterArr, string lotteryCode)
    {
        StatsAnalysis.GetDynamicNumberWindowByOrder(tierIndex, schemeOrder, beforeArr, afterArr,
            out int before, out int after);
        int[] full = StatsAnalysis.CalcNumberDynamicSequence(centerBall, before, after, loop: true, lotteryCode);
        int windowLength = before + 1 + after;
        int startIndex = Math.Max(0, 10 - windowLength);
        var sb = new StringBuilder();
        for (int i = startIndex; i < 10; i++)
        {
            // Non-positive entries are skipped rather than shown, so the string can be shorter
            // than the window.
            if (full[i] > 0)
                sb.Append(FormatFunctionBallDigit(full[i]));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Local fallback for positions 1..10. It writes the full ten-entry dynamic sequence around the
    /// newest ball into each function row's cells, and the windowed digit string into its
    /// hidden-numbers box.
    /// </summary>
    private void ApplyLocalSmartMonitorSchemeToFunctionGrid(
        int tierIndex,
        List<DrawRecord> records,
        string lotteryCode,
        int[] beforeArr,
        int[] afterArr)
    {
        if (records == null || records.Count == 0)
            return;

        EnsureDynamicSharedSchemeOrder();
        int[] schemeOrder = _dynamicSharedSchemeOrder;
        for (int pos = 1; pos <= 10; pos++)
        {
            StatsRowUi row = FindDynamicFunctionRowByRank(pos);
            if (row == null)
                continue;

            // The miss streak mirrors the tier index clamped into 0..2, so tier 1 marks one miss.
            row.DynamicMissStreak = Math.Max(0, Math.Min(2, tierIndex));
            int center = GetLatestBallAtPosition(records, pos, lotteryCode);
            // A position with no usable newest ball keeps its old cells, though its miss streak
            // has already been updated.
            if (center <= 0)
                continue;

            StatsAnalysis.GetDynamicNumberWindowByOrder(tierIndex, schemeOrder, beforeArr, afterArr,
                out int before, out int after);
            int[] full = StatsAnalysis.CalcNumberDynamicSequence(center, before, after, loop: true, lotteryCode);
            if (row.Grid == null || row.RowIndex < 0 || row.RowIndex >= row.Grid.Rows.Count)
                continue;

            // Non-positive sequence entries are shown as "--".
            for (int sx = 0; sx < 10; sx++)
                row.Grid.Rows[row.RowIndex].Cells[sx].Value = full[sx] > 0 ? FormatFunctionBallDigit(full[sx]) : "--";

            row.Grid.InvalidateRow(row.RowIndex);
            row.DynamicLastCenter = center;

            string fullSchemeNumStr = BuildDynamicSchemeNumberString(
                center, tierIndex, schemeOrder, beforeArr, afterArr, lotteryCode);

            if (row.HiddenNumbersBox != null)
                row.HiddenNumbersBox.Text = fullSchemeNumStr;
            // The sorted box is cleared so no earlier sorted text stays beside the new numbers.
            if (row.SortedNumbersBox != null)
                row.SortedNumbersBox.Text = "";
        }
    }

    /// <summary>
    /// Decides whether one external row counts as a hit. A digit match is tried first: if the
    /// result's digits appear as a contiguous run inside the numbers' digits, such as result "7" in
    /// "3,5,7" ("357"), the row is a hit. Otherwise the status text decides, and a null row is
    /// never a hit.
    /// </summary>
    private static bool IsExternalSchemeHit(ExternalSchemeRow row)
    {
        if (row == null)
            return false;
        string result = ExtractDigits(row.DrawResult);
        string nums = ExtractDigits(row.Numbers);
        if (!string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(nums) && nums.IndexOf(result, StringComparison.Ordinal) >= 0)
            return true;
        string status = row.Status ?? "";
        // The negative markers are checked before the positive ones because the not-hit marker
        // contains the hit character, which would otherwise match the next test.
        if (status.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0
            || status.IndexOf("未中", StringComparison.OrdinalIgnoreCase) >= 0)
            return false;
        if (status.IndexOf("中", StringComparison.OrdinalIgnoreCase) >= 0
            || status.IndexOf("赢", StringComparison.OrdinalIgnoreCase) >= 0
            || status.IndexOf("成功", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        return false;
    }

    /// <summary>
    /// Keeps only ASCII 0-9, so full-width or other Unicode digits are dropped. Null or whitespace
    /// gives an empty string.
    /// </summary>
    private static string ExtractDigits(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c >= '0' && c <= '9')
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Finds the function-mode row of the position section's second grid whose zero-based RowIndex
    /// is rank-1. Ranks outside 1..10 return null without scanning.
    /// </summary>
    private StatsRowUi FindDynamicFunctionRowByRank(int rank)
    {
        if (_positionSection == null || rank < 1 || rank > 10)
            return null;
        foreach (StatsRowUi row in _positionSection.Rows)
        {
            if (row.Mode != StatsRowMode.Function || row.Grid != _positionSection.SecondGrid)
                continue;
            if (row.RowIndex + 1 == rank)
                return row;
        }
        return null;
    }

    /// <summary>
    /// Writes one external scheme into a function row. Up to ten parsed balls go into the cells,
    /// with "--" padding the rest. The digit string goes into the hidden-numbers box with a centre
    /// index, and a hide count is set.
    /// </summary>
    private void ApplyExternalSchemeNumbersToRow(StatsRowUi row, ExternalSchemeRow externalRow, string lotteryCode)
    {
        if (row == null || externalRow == null || row.Grid == null
            || row.RowIndex < 0 || row.RowIndex >= row.Grid.Rows.Count)
            return;

        List<int> digits = ParseExternalNumberDigits(externalRow.Numbers, lotteryCode);
        for (int i = 0; i < 10; i++)
        {
            row.Grid.Rows[row.RowIndex].Cells[i].Value =
                i < digits.Count ? digits[i].ToString() : "--";
        }
        row.Grid.InvalidateRow(row.RowIndex);

        // When there are no digits, both boxes are cleared, and HideCountBox and DynamicLastCenter
        // are left unchanged.
        string nums = ExtractDigits(externalRow.Numbers);
        if (string.IsNullOrEmpty(nums))
        {
            if (row.SortedNumbersBox != null)
                row.SortedNumbersBox.Text = "";
            if (row.HiddenNumbersBox != null)
                row.HiddenNumbersBox.Text = "";
            return;
        }

        // The hide count is the digit count clamped to 1..8, so 5 digits give 5 and 11 digits give
        // 8.
        int hideCount = Math.Max(1, Math.Min(nums.Length, 8));
        if (row.SortedNumbersBox != null)
            row.SortedNumbersBox.Text = "";

        // The centre is the first integer in the draw result. When that is 0 or absent, the middle
        // parsed ball is used, such as index 2 of five balls. If no balls parsed either, the
        // centre stays 0.
        int centerBall = ParseIntFirst(externalRow.DrawResult);
        if (centerBall <= 0 && digits.Count > 0)
            centerBall = digits[digits.Count / 2];

        if (row.HiddenNumbersBox != null)
        {
            int centerIndex = ResolveDynamicCenterDigitIndex(nums, 0, centerBall);
            SetHiddenNumbersPlainText(row, nums, centerIndex, false, false);
        }

        if (row.HideCountBox != null)
            row.HideCountBox.Text = hideCount.ToString();
        row.DynamicLastCenter = centerBall;
    }

    /// <summary>
    /// Treats each digit character as one ball, maps '0' to 10, and keeps only values inside the
    /// lottery's min..max range. So "3 0 7" gives 3, 10, 7 when the range covers them. Multi-digit
    /// numbers are split, so "12" gives 1 and 2.
    /// </summary>
    private static List<int> ParseExternalNumberDigits(string numbers, string lotteryCode)
    {
        var list = new List<int>();
        if (string.IsNullOrWhiteSpace(numbers))
            return list;

        int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
        int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
        for (int i = 0; i < numbers.Length; i++)
        {
            char c = numbers[i];
            if (c < '0' || c > '9')
                continue;
            int d = c - '0';
            if (d == 0)
                d = 10;
            if (d >= minBall && d <= maxBall)
                list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Returns the first run of ASCII digits as an integer, so "No.12 / 34" gives 12. Text with no
    /// digits gives 0, which callers treat as no value.
    /// </summary>
    private static int ParseIntFirst(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        int val = 0;
        bool found = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c >= '0' && c <= '9')
            {
                val = val * 10 + (c - '0');
                found = true;
            }
            else if (found)
                break;
        }
        return val;
    }

    /// <summary>
    /// Refreshes output window 0..2 only while it is marked open, exists, is not disposed and is
    /// visible. The shared function-query tab is switched to the window's bound tab so row building
    /// reads that tab's state. The finally block restores the previous tab even if building throws.
    /// </summary>
    private void RefreshOutputQueryForm(int windowIndex)
    {
        if (windowIndex < 0 || windowIndex >= 3 || !_outputQueryFormsOpen[windowIndex])
            return;
        OutputQueryForm form = _outputQueryForms[windowIndex];
        if (form == null || form.IsDisposed || !form.Visible || _positionSection == null)
            return;

        int savedCombo = GetFunctionQueryComboIndex();
        try
        {
            int boundTab = _outputQueryTabBindings[windowIndex];
            if (boundTab >= 0 && GetFunctionQueryComboIndex() != boundTab)
                ApplyFunctionQueryTabIndex(_positionSection, boundTab);
            form.SetTabTitle(boundTab >= 0 && boundTab < StatsFunctionQueryTabNames.Length
                ? StatsFunctionQueryTabNames[boundTab]
                : "");
            // A negative binding means no tab, so the form gets the empty row set and a blank
            // title.
            form.SetRows(boundTab >= 0 ? BuildOutputQueryRows(boundTab) : BuildEmptyOutputQueryRows());
        }
        finally
        {
            if (GetFunctionQueryComboIndex() != savedCombo)
                ApplyFunctionQueryTabIndex(_positionSection, savedCombo);
        }
    }

    /// <summary>
    /// Produces ten rows for positions 1..10. Positions above the lottery's maximum use the maximum
    /// position as their source. For example, with a maximum of 5, positions 6 to 10 all read
    /// position 5's source row.
    /// </summary>
    private List<OutputQueryRowData> BuildOutputQueryRows(int functionQueryComboIndex)
    {
        var rows = new List<OutputQueryRowData>();
        ProfileConfig profile = CurrentProfile();
        string lotteryCode = profile != null ? profile.LotteryCode : "";
        int maxPosition = StatsAnalysis.MaxPosition(lotteryCode);
        OutputQueryRowData maxPosRow = null;
        for (int position = 1; position <= 10; position++)
        {
            int sourcePosition = position <= maxPosition ? position : maxPosition;
            StatsRowUi source = FindOutputQuerySourceRow(sourcePosition);
            OutputQueryRowData row = new OutputQueryRowData
            {
                PositionText = position.ToString(),
                IssueCountText = "",
                SortedNumbersText = "",
                HideCountText = "8",
                NumbersText = ""
            };
            // Texts come from the source row's boxes, and each keeps its default when its box is
            // missing. A blank position box keeps the numeric label.
            if (source != null)
            {
                if (source.PositionBox != null)
                {
                    string pos = (source.PositionBox.Text ?? "").Trim();
                    if (pos.Length > 0)
                        row.PositionText = pos;
                }
                row.IssueCountText = ResolveOutputIssueCountText(source, sourcePosition, functionQueryComboIndex);
                if (source.SortedNumbersBox != null)
                    row.SortedNumbersText = source.SortedNumbersBox.Text ?? "";
                if (source.HideCountBox != null)
                    row.HideCountText = source.HideCountBox.Text ?? "";
                if (source.HiddenNumbersBox != null)
                    row.NumbersText = source.HiddenNumbersBox.Text ?? "";
            }
            else if (maxPosRow != null)
            {
                // With no source row, a position past the maximum copies the last row built for an
                // in-range position.
                row.IssueCountText = maxPosRow.IssueCountText;
                row.SortedNumbersText = maxPosRow.SortedNumbersText;
                row.HideCountText = maxPosRow.HideCountText;
                row.NumbersText = maxPosRow.NumbersText;
            }
            else
            {
                // With no source and no earlier in-range row, only the issue count is filled, from
                // GetPositionQueryIssueCount with 40 as its second argument.
                row.IssueCountText = GetPositionQueryIssueCount(sourcePosition, 40, functionQueryComboIndex).ToString();
            }
            // Only in-range positions update maxPosRow, so every overflow position copies the same
            // row.
            if (position <= maxPosition)
                maxPosRow = row;
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Searches the position section's second-grid function rows by row index first. It then checks
    /// number-query rows whose number box, read through ReadIssueText with bounds 1 to the maximum
    /// position, equals the position. It returns null when neither matches.
    /// </summary>
    private StatsRowUi FindOutputQuerySourceRow(int position)
    {
        if (_positionSection != null)
        {
            foreach (StatsRowUi item in _positionSection.Rows)
            {
                if (item.Mode == StatsRowMode.Function
                    && item.Grid == _positionSection.SecondGrid
                    && item.RowIndex + 1 == position)
                {
                    return item;
                }
            }
        }
        if (_numberQuerySection != null)
        {
            int hi = StatsAnalysis.MaxPosition(CurrentProfile()?.LotteryCode ?? "");
            foreach (StatsRowUi item in _numberQuerySection.Rows)
            {
                if (item.Mode != StatsRowMode.Number)
                    continue;
                int pos = ReadIssueText(item.NumberBox, item.RowIndex + 1, 1, hi);
                if (pos == position)
                    return item;
            }
        }
        return null;
    }

    /// <summary>
    /// A visible, non-blank issue box overrides the computed count. Otherwise
    /// ResolveStatsRowIssueCount supplies the count, also when the row is null.
    /// </summary>
    private string ResolveOutputIssueCountText(StatsRowUi row, int position, int functionQueryComboIndex)
    {
        if (row?.IssueBox != null && row.IssueBox.Visible)
        {
            string custom = (row.IssueBox.Text ?? "").Trim();
            if (custom.Length > 0)
                return custom;
        }
        return ResolveStatsRowIssueCount(row, functionQueryComboIndex).ToString();
    }

    /// <summary>
    /// Lays out three columns: 90 pixels, 76 for the smart-monitor column, and the remainder for
    /// the third, which never drops below ListTrackColumnMinWidth.
    /// </summary>
    private void AdjustListColumns()
    {
        if (_listView.Columns.Count < 3)
            return;

        int clientWidth = _listView.ClientSize.Width;
        if (clientWidth < 280)
            return;

        // Scrollbar presence is estimated as item count times the small image height exceeding the
        // client height, so this relies on SmallImageList being set.
        bool hasVerticalScroll = _listView.Items.Count > 0
            && _listView.Items.Count * (_listView.SmallImageList.ImageSize.Height) > _listView.ClientSize.Height;
        if (hasVerticalScroll)
            clientWidth -= SystemInformation.VerticalScrollBarWidth;
        // Two pixels are kept free and the width never goes below 280. A 500-pixel client without
        // a scrollbar gives 498 and a third column of 498-90-76 = 332.
        clientWidth = Math.Max(280, clientWidth - 2);

        int trackMinWidth = ListTrackColumnMinWidth();
        const int smartMonitorWidth = 76;
        _listView.Columns[0].Width = 90;
        _listView.Columns[1].Width = smartMonitorWidth;
        _listView.Columns[2].Width = Math.Max(trackMinWidth, clientWidth - 90 - smartMonitorWidth);
    }

    /// <summary>
    /// Owner-draws one list cell. Selected or hot rows get a custom fill, columns 0 and 1 draw
    /// plain text, and column 2 draws up to ten coloured balls from the item's DrawRecord tag.
    /// Other columns get only the background.
    /// </summary>
    private void ListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
    {
        Rectangle bounds = e.Bounds;

        if (e.Item.Selected)
        {
            using var hiBrush = new SolidBrush(Color.FromArgb(210, 230, 255));
            e.Graphics.FillRectangle(hiBrush, bounds);
        }
        else if ((e.ItemState & ListViewItemStates.Hot) != 0)
        {
            using var hotBrush = new SolidBrush(Color.FromArgb(235, 245, 255));
            e.Graphics.FillRectangle(hotBrush, bounds);
        }
        else
        {
            e.DrawBackground();
        }

        if (e.ColumnIndex == 0 || e.ColumnIndex == 1)
        {
            Color color = e.Item.Selected ? Color.FromArgb(0, 70, 160) : Color.Black;
            Rectangle textBounds = new Rectangle(bounds.X + 4, bounds.Y, bounds.Width - 6, bounds.Height);
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.SubItem.Font ?? _listView.Font,
                textBounds, color, TextFormatFlags.VerticalCenter);
            return;
        }
        if (e.ColumnIndex != 2)
            return;

        DrawRecord rec = e.Item.Tag as DrawRecord;
        List<string> nums = rec?.Numbers;
        if (nums == null || nums.Count == 0)
            return;

        int count = Math.Min(nums.Count, 10);
        if (count <= 0)
            return;

        // Balls start at 18 pixels and shrink to fit, never below 12. For 10 balls in a 200-wide
        // cell, available is 196 and 10*18+9*2 = 198 is too wide, so size becomes (196-18)/10 =
        // 17. At the 12 floor the balls can run past the cell.
        int spacing = 2;
        int available = bounds.Width - 4;
        int size = 18;
        if (count * size + (count - 1) * spacing > available)
        {
            size = Math.Max(12, (available - (count - 1) * spacing) / count);
        }

        int x = bounds.X + 2;
        int y = bounds.Y + (bounds.Height - size) / 2;

        // The previous smoothing mode is saved here and restored after the loop.
        SmoothingMode oldMode = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < count; i++)
        {
            ProfileConfig p = CurrentProfile();
            string lotteryCode = p != null ? p.LotteryCode : "";
            // Numbers that parse negative are skipped without advancing x, so the following balls
            // close the gap.
            int num = StatsAnalysis.ParseRecordBallNumber(nums[i], lotteryCode);
            if (num < 0) continue;
            // Highlighting depends on the list item index and ball slot as well as the number.
            bool highlighted = IsQueryListBallHighlighted(e.Item.Index, i, num, lotteryCode);
            DrawColoredBall(e.Graphics, new Rectangle(x, y, size, size), num, _listBallFont, highlighted);
            x += size + spacing;
        }
        e.Graphics.SmoothingMode = oldMode;
    }

    /// <summary>绘制与右侧结果行彩球一致的圆球数字。</summary>
    private static void DrawColoredBall(Graphics g, Rectangle rect, int num, Font font, bool highlight = false)
    {
        SmoothingMode oldMode = g.SmoothingMode;
        TextRenderingHint oldHint = g.TextRenderingHint;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Balls 18 pixels wide or smaller are compact. They skip the gloss and shade ellipses and
        // get a lighter outline, 0.15 instead of 0.22 darkening.
        bool compactBall = rect.Width <= 18;

        if (highlight)
        {
            // The ring is drawn before the fill, 3 pixels outside the ball on each side, so the
            // ball paints over its inner edge.
            Rectangle ringRect = Rectangle.Inflate(rect, 3, 3);
            using (var ringPen = new Pen(Color.FromArgb(255, 220, 40, 40), 3f))
            {
                g.DrawEllipse(ringPen, ringRect.X, ringRect.Y, ringRect.Width, ringRect.Height);
            }
        }

        Color baseColor = StatsAnalysis.BallColor(num);
        Color foreColor = StatsAnalysis.BallForeColor(num);

        using (var brush = new SolidBrush(baseColor))
        {
            g.FillEllipse(brush, rect);
        }

        if (!compactBall)
        {
            Rectangle gloss = new Rectangle(rect.X + rect.Width / 5, rect.Y + rect.Height / 6,
                Math.Max(4, rect.Width / 3), Math.Max(3, rect.Height / 4));
            using (var gBrush = new SolidBrush(Color.FromArgb(105, 255, 255, 255)))
            {
                g.FillEllipse(gBrush, gloss);
            }
            Rectangle shade = new Rectangle(rect.X + rect.Width / 3, rect.Y + rect.Height / 2,
                Math.Max(4, rect.Width / 2), Math.Max(3, rect.Height / 3));
            using (var shadeBrush = new SolidBrush(Color.FromArgb(50, 0, 0, 0)))
            {
                g.FillEllipse(shadeBrush, shade);
            }
        }

        using (var pen = new Pen(ControlPaint.Dark(baseColor, compactBall ? 0.15f : 0.22f)))
        {
            // Width and height are reduced by one so the outline stays inside rect.
            g.DrawEllipse(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
        }

        string s = FormatFunctionBallDigit(num);
        TextRenderer.DrawText(g, s, font, rect, foreColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // Smoothing and text hint are restored so the caller's Graphics state is left as it was.
        g.SmoothingMode = oldMode;
        g.TextRenderingHint = oldHint;
    }


    private static int ListTrackColumnMinWidth()
    {
        return 200;
    }

    /// <summary>
    /// The chase query shows StatsNumberQueryTopRowCount top rows, and the dynamic and smart number
    /// queries show none. Every other index, or a missing section or combo, uses the default count.
    /// </summary>
    private static int GetNumberQueryVisibleTopRowCount(StatsSectionUi section)
    {
        if (section != null
            && section.FunctionQueryCombo != null
            && IsChaseNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
            return StatsNumberQueryTopRowCount;
        if (section != null
            && section.FunctionQueryCombo != null
            && (IsDynamicNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex)
                || IsSmartNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex)))
            return 0;
        return StatsNumberQueryDefaultVisibleRowCount;
    }

    /// <summary>
    /// Creates the statistics fonts and sections between SuspendLayout and ResumeLayout, so the
    /// scroll panel lays out once at the end, even after an exception.
    /// </summary>
    private void BuildAdvancedStatsUi()
    {
        _statsCycleNumFont = new Font(Font.FontFamily, 10f, FontStyle.Bold);
        _statsCycleCountFont = new Font(Font.FontFamily, 8f, FontStyle.Regular);
        _statsLinkedStreakFont = new Font(Font.FontFamily, 9f, FontStyle.Regular);
        _statsLinkedCountFont = new Font(Font.FontFamily, 9f, FontStyle.Regular);
        _statsLinkedBallNumFont = new Font(Font.FontFamily, 9f, FontStyle.Bold);
        _statsHeaderFont = new Font(Font.FontFamily, 10f, FontStyle.Bold);

        _statsScroll.SuspendLayout();
        try
        {
            int y = 6;

            _positionSection = new StatsSectionUi { Mode = StatsRowMode.Position };
            _statsSections.Add(_positionSection);
            y = AddStatsSectionWithComboHeader(y, _positionSection, new[] { 40, 80, 120 });

            // Takes whatever section is last in _statsSections after the header call. That is the
            // position section itself unless that call appended another.
            _numberQuerySection = _statsSections[_statsSections.Count - 1];

            y = AddStatsSectionPositionSplit(y, _positionSection);

            // Content height gets a 12-pixel bottom margin, and the fixed width of 934 sets the
            // horizontal scroll extent.
            _statsScrollContentHeight = y + 12;
            _statsScroll.AutoScrollMinSize = new Size(934, _statsScrollContentHeight);

            // The tabs are brought to the front only when the combo panel was created.
            if (_positionSection.FunctionQueryComboPanel != null)
                BringFunctionQueryTabsToFront(_positionSection);
            SyncFunctionQueryModeLayout(_positionSection);
        }
        finally
        {
            _statsScroll.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Combo index 2 is the number-count query and index 3 the position-count query, and both count
    /// as count queries.
    /// </summary>
    private static bool IsCountQueryComboIndex(int index)
    {
        return index == 2 || IsPositionCountQueryComboIndex(index);
    }

    private static bool IsNumberCountQueryComboIndex(int index)
    {
        return index == 2;
    }

    private static bool IsPositionCountQueryComboIndex(int index)
    {
        return index == 3;
    }

    private static bool IsRecentNumberQueryComboIndex(int index)
    {
        return index == 4;
    }

    private static bool IsLinkedNumberQueryComboIndex(int index)
    {
        return index == 5;
    }

    private static bool IsChaseNumberQueryComboIndex(int index)
    {
        return index == 6;
    }

    /// <summary>
    /// Only index 1 uses the number-query bottom sync.
    /// </summary>
    private static bool UsesNumberQueryBottomSync(int index)
    {
        return index == 1;
    }

    /// <summary>
    /// The bottom grid is hidden for the chase query (index 6), and also when the section or its
    /// combo is missing.
    /// </summary>
    private static bool ShouldShowFunctionQueryBottomGrid(StatsSectionUi section)
    {
        if (section == null || section.FunctionQueryCombo == null)
            return false;
        return !IsChaseNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex);
    }

    /// <summary>
    /// Row 0 gives 10 and row 8 gives 2. Row 9 or later gives 0, as does any negative index.
    /// </summary>
    private static int GetChaseQueryFunctionRowStreakLength(int rowIndex)
    {
        if (rowIndex < 0)
            return 0;
        return rowIndex < 9 ? 10 - rowIndex : 0;
    }

    private static string FormatChaseQueryRowStreakLabel(int rowIndex)
    {
        int len = GetChaseQueryFunctionRowStreakLength(rowIndex);
        // Lengths below 2 occur only for row 9 onward or negative rows, which show the zero label.
        return len >= 2 ? len + "连" : "0连";
    }

    /// <summary>
    /// Row 0 gives 5, falling to 1 at row 4. Rows 5 and up, and negative rows, give 0.
    /// </summary>
    private static int GetLinkedQueryFunctionRowStreakLength(int rowIndex)
    {
        if (rowIndex < 0)
            return 0;
        if (rowIndex >= 5)
            return 0;
        return 5 - rowIndex;
    }

    private static string FormatLinkedQueryRowStreakLabel(int rowIndex)
    {
        int len = GetLinkedQueryFunctionRowStreakLength(rowIndex);
        return len >= 1 ? len + "连" : "0连";
    }

    /// <summary>
    /// Simultaneous mode is on only when the mid box is visible and reads as 1 within bounds 0..1.
    /// </summary>
    private static bool ReadNumberQuerySimultaneousMode(StatsRowUi row)
    {
        if (row?.MidBox == null || !row.MidBox.Visible) return false;
        return ReadIssueText(row.MidBox, 0, 0, 1) == 1;
    }

    /// <summary>
    /// A row is a visible top row when it is a number row of the number-query section whose
    /// RowIndex is below the count for the position section's current tab.
    /// </summary>
    private bool IsVisibleNumberQueryTopRow(StatsRowUi row)
    {
        if (row == null || row.Mode != StatsRowMode.Number || _numberQuerySection == null)
            return false;
        if (row.Section != _numberQuerySection)
            return false;
        int topCount = GetNumberQueryVisibleTopRowCount(_positionSection);
        return row.RowIndex < topCount;
    }

    /// <summary>
    /// Returns the simultaneous-mode flag of the first visible top row whose number equals
    /// queryNum. When none matches, the first visible row's flag is used, and the result is false
    /// when no row is visible.
    /// </summary>
    private bool GetNumberQuerySimultaneousModeForQueryNum(int queryNum, string lotteryCode)
    {
        int lo = StatsAnalysis.MinBallNumber(lotteryCode);
        int hi = StatsAnalysis.MaxBallNumber(lotteryCode);
        if (_numberQuerySection == null)
            return false;
        bool firstFound = false;
        bool firstSim = false;
        foreach (StatsRowUi item in _numberQuerySection.Rows)
        {
            if (item.Mode != StatsRowMode.Number || item.NumberBox == null) continue;
            if (!IsVisibleNumberQueryTopRow(item)) continue;
            int n = ReadIssueText(item.NumberBox, lo, lo, hi);
            if (!firstFound)
            {
                firstSim = ReadNumberQuerySimultaneousMode(item);
                firstFound = true;
            }
            if (n == queryNum)
                return ReadNumberQuerySimultaneousMode(item);
        }
        return firstFound && firstSim;
    }
}
