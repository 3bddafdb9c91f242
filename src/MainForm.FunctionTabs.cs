/*
 * Runs the AI capture-only prediction, validates its API key, trims the UI for dynamic
 * capture-only mode, switches function query tabs and builds the auto-switch and position-chase
 * displays for stats rows. Key validation runs on the thread pool and returns to the UI thread
 * through BeginInvoke, where it sets _smartAiKeyVerified; StartAiCaptureOnlyPredict refuses to
 * start until that flag is set. Tab switching saves the outgoing tab's per-row issue counts from
 * the UI before loading the incoming tab's counts, and _syncingTabIssueCounts stops the change
 * handler from writing back during that load. The counts live in a tab × 10-row table that is read
 * from and written to settings fields. Auto-switch row state advances once for each new draw
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LotteryMonitor;

public sealed partial class MainForm
{
    /// <summary>
    /// Starting needs a key that is both configured and verified. Otherwise this opens the key
    /// editor or starts validation and returns without running, so the user has to press start
    /// again once validation succeeds.
    /// </summary>
    private void StartAiCaptureOnlyPredict()
    {
        if (!IsSmartAiApiKeyConfigured())
        {
            ShowAiCaptureOnlyKeyEditor();
            if (_statusLabel != null) _statusLabel.Text = "请先填写并验证AI密钥";
            return;
        }

        // The key is configured but not yet verified. Validation is launched here, but the start
        // is not resumed automatically when it finishes.
        if (!_smartAiKeyVerified)
        {
            string key = (_appSettings?.SmartAiApiKey ?? "").Trim();
            if (key.Length == 0)
            {
                ShowAiCaptureOnlyKeyEditor();
                return;
            }
            BeginAiCaptureOnlyKeyValidation(key);
            if (_statusLabel != null) _statusLabel.Text = "请先完成密钥验证后再开始";
            return;
        }

        // Per-run state is reset here: shared codes, retry counts and the last code shown in each
        // slot are cleared, so a new run does not display results left over from an earlier one.
        _aiCaptureOnlyPredictRunning = true;
        ClearAiCaptureOnlySharedCodes();
        _smartAiPredictEnabled = true;
        _aiCaptureRetryCounts.Clear();
        for (int i = 0; i < _aiCaptureLastShownCodes.Length; i++)
            _aiCaptureLastShownCodes[i] = null;
        SyncAiCaptureOnlyStartStopButton();
        SyncAiCaptureOnlySharedCodesLabel();
        // The status text depends on the page. The non-dynamic page shows the round deadline in
        // whole seconds through integer division, so 45000 ms shows as 45.
        if (_statusLabel != null)
            _statusLabel.Text = IsDynamicCaptureOnlySmartAiPage()
                ? "AI推演已开始"
                : "AI智能已开始 · 允许慢一点出齐（约" + AiCaptureRoundDeadlineMs / 1000 + "秒内）";
        if (_positionSection != null)
        {
            RefreshSmartNumberRows(_positionSection);
            SyncAiCaptureOnlyPositionResults(_positionSection);
        }
        // Triggers the first prediction at once instead of waiting for the next draw.
        KickAiCaptureOnlyPredictAfterNewDraw();
    }

    /// <summary>
    /// Undoes StartAiCaptureOnlyPredict. It also stops the deadline timer, turns off deadline fill
    /// and resets the prediction queue with true, so queued work from the stopped run does not
    /// carry on.
    /// </summary>
    private void StopAiCaptureOnlyPredict()
    {
        _aiCaptureOnlyPredictRunning = false;
        ClearAiCaptureOnlySharedCodes();
        _smartAiPredictEnabled = false;
        _aiCaptureDeadlineFillActive = false;
        if (_aiCaptureDeadlineTimer != null)
            _aiCaptureDeadlineTimer.Stop();
        ResetSmartAiPredictQueue(true);
        SyncAiCaptureOnlyStartStopButton();
        SyncAiCaptureOnlySharedCodesLabel();
        if (_positionSection != null)
            RefreshSmartNumberRows(_positionSection);
        if (_statusLabel != null)
            _statusLabel.Text = IsDynamicCaptureOnlySmartAiPage() ? "AI推演已停止" : "AI智能推演已停止";
    }

    /// <summary>
    /// Puts clipboard text into the key box and validates it. A clipboard that is empty or holds no
    /// text is ignored without a message. Clipboard calls can throw; the error is shown in the
    /// status label.
    /// </summary>
    private void PasteAiCaptureOnlyApiKey()
    {
        try
        {
            if (!Clipboard.ContainsText())
                return;
            string raw = (Clipboard.GetText() ?? "").Trim();
            if (raw.Length == 0)
                return;
            if (_aiCaptureOnlyKeyBox != null)
                _aiCaptureOnlyKeyBox.Text = raw;
            BeginAiCaptureOnlyKeyValidation(raw);
        }
        catch (Exception ex)
        {
            // Re-enables the paste button in case the exception came after validation had already
            // disabled it.
            if (_aiCaptureOnlyPasteBtn != null) _aiCaptureOnlyPasteBtn.Enabled = true;
            if (_statusLabel != null) _statusLabel.Text = "粘贴失败: " + ex.Message;
        }
    }

    /// <summary>
    /// Stores the trimmed key in settings and in both key boxes, and forces the provider and model
    /// to fixed values. It then marks the key unverified and disables the paste button while the
    /// background check runs. Empty input does nothing.
    /// </summary>
    private void BeginAiCaptureOnlyKeyValidation(string apiKey)
    {
        apiKey = (apiKey ?? "").Trim();
        if (apiKey.Length == 0)
            return;
        if (_aiCaptureOnlyKeyBox != null)
            _aiCaptureOnlyKeyBox.Text = apiKey;
        if (_appSettings != null)
        {
            _appSettings.SmartAiApiKey = apiKey;
            _appSettings.SmartAiProvider = "deepseek";
            _appSettings.SmartAiModel = "deepseek-v4-flash";
        }
        if (_positionSection?.SmartAiKeyBox != null)
            _positionSection.SmartAiKeyBox.Text = apiKey;
        // Cleared before the check, so StartAiCaptureOnlyPredict will not run until a successful
        // result arrives.
        _smartAiKeyVerified = false;
        if (_aiCaptureOnlyLatestDrawPanel != null)
            _aiCaptureOnlyLatestDrawPanel.Visible = false;
        if (_aiCaptureOnlyPasteBtn != null)
        {
            _aiCaptureOnlyPasteBtn.Enabled = false;
            _aiCaptureOnlyPasteBtn.Text = "验证中";
        }
        if (_statusLabel != null)
            _statusLabel.Text = "正在验证AI密钥...";
        // Provider and model are read back through the getters. If the model comes back blank, the
        // same fixed pair is used.
        string provider = GetSmartAiProvider();
        string model = GetSmartAiModel();
        if (string.IsNullOrWhiteSpace(model))
        {
            provider = "deepseek";
            model = "deepseek-v4-flash";
        }
        // The validation call runs off the UI thread. Every control, flag and settings update
        // happens inside BeginInvoke on the UI thread.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            SmartAiValidateResult result = SmartAiClient.ValidateApiKey(apiKey, provider, model);
            // BeginInvoke throws when the form has no window handle, for example if the form
            // closed during validation. The empty catch then drops the result, and the paste
            // button stays disabled.
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (_aiCaptureOnlyPasteBtn != null)
                    {
                        _aiCaptureOnlyPasteBtn.Enabled = true;
                        _aiCaptureOnlyPasteBtn.Text = "粘贴";
                    }
                    // On failure the editor reappears with the error text. This method saves
                    // settings only on success, so a rejected key stays in memory but is not saved
                    // here.
                    if (!result.Ok)
                    {
                        _smartAiKeyVerified = false;
                        ShowAiCaptureOnlyKeyEditor();
                        if (_statusLabel != null)
                            _statusLabel.Text = "AI密钥验证失败: " + (result.Error ?? "未知错误");
                        return;
                    }
                    _smartAiKeyVerified = true;
                    HideAiCaptureOnlyKeyEditor();
                    SaveSettings();
                    SyncAiCaptureOnlyStartStopButton();
                    if (_statusLabel != null)
                        _statusLabel.Text = "AI密钥验证成功";
                }));
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Acts only in dynamic capture-only mode. It rewrites the tab visibility flags so only allowed
    /// tabs show, hides the output, list, login and domain controls, and makes sure each section
    /// has a tab selected.
    /// </summary>
    private void ApplyDynamicCaptureOnlyUi()
    {
        if (!IsDynamicCaptureOnlyUi())
            return;

        EnsureFunctionQueryTabVisibleSettings();
        // Every tab's visibility flag is overwritten, so earlier user choices are replaced each
        // time this runs.
        for (int i = 0; i < StatsFunctionQueryTabCount; i++)
            _appSettings.FunctionQueryTabVisible[i] = IsDynamicCaptureOnlyAllowedFunctionTab(i);
        _appSettings.UiDynamicCaptureOnly = true;
        _appSettings.ShowDrawListOnStartup = false;
        if (_outputBtn != null)
            _outputBtn.Visible = false;
        if (_listToggleBtn != null)
            _listToggleBtn.Visible = false;
        if (_leftPanel != null)
            _leftPanel.Visible = false;
        if (_domainBox != null)
            _domainBox.Visible = false;
        // The domain caption label has no field of its own, so it is found among the refresh
        // button's sibling controls by its exact text.
        if (_refreshBtn?.Parent != null)
        {
            foreach (Control ctrl in _refreshBtn.Parent.Controls)
            {
                if (ctrl is Label lbl && lbl.Text == "域名")
                    lbl.Visible = false;
            }
        }
        if (_loginBtn != null)
            _loginBtn.Visible = false;

        foreach (StatsSectionUi section in _statsSections)
        {
            if (section?.FunctionQueryComboPanel != null)
            {
                section.FunctionQueryComboPanel.Visible = true;
                ApplyFunctionQueryTabVisibility(section);
            }
            if (section?.FunctionQueryCombo != null)
            {
                // The default tab is applied only to sections with no selection; an existing
                // selection is kept.
                if (section.FunctionQueryCombo.SelectedIndex < 0)
                    ApplyFunctionQueryTabIndex(section, DynamicCaptureOnlyFunctionTabIndex);
            }
        }

        if (_numberQuerySection?.Grid != null)
            SyncCaptureOnlyNumberQueryVisibility(_positionSection);

        if (_positionSection != null)
        {
            if (IsDynamicCaptureOnlySmartNumberPage())
                _positionSection.SplitAnchorY = GetDynamicCaptureOnlyContentAnchorY();
            SyncLinkedQuerySplitHeader(_positionSection);
            SyncFunctionQueryModeLayout(_positionSection);
            ApplyFunctionQueryTabVisibility(_positionSection);
        }

        EnsureClientBTopToolbarPageButtons();
        SyncClientBTopToolbarPageStyle();

        // Queues a second pass on the UI message loop so tab visibility and toolbar buttons are
        // applied again after the current call chain ends. This needs a created handle because
        // BeginInvoke requires one.
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(() =>
            {
                if (_positionSection != null && (UseClientBSchemeRules() || IsDynamicCaptureOnlyUi()))
                {
                    ApplyFunctionQueryTabVisibility(_positionSection);
                    EnsureClientBTopToolbarPageButtons();
                    SyncClientBTopToolbarPageStyle();
                }
            }));
        }
    }

    /// <summary>
    /// Central tab switch. Out-of-range indexes are ignored, and in dynamic mode a disallowed tab
    /// falls back to the default tab. The order matters: the outgoing tab's issue counts are
    /// captured before the selection changes and the incoming tab's counts are loaded afterwards.
    /// Capturing after the change would store the new tab's values under the old tab.
    /// </summary>
    private void ApplyFunctionQueryTabIndex(StatsSectionUi section, int index)
    {
        if (section?.FunctionQueryCombo == null || index < 0 || index >= section.FunctionQueryCombo.TabPages.Count)
            return;
        if (IsDynamicCaptureOnlyUi() && !IsDynamicCaptureOnlyAllowedFunctionTab(index))
            index = DynamicCaptureOnlyFunctionTabIndex;

        int prevIndex = section.FunctionQueryCombo.SelectedIndex;
        if (prevIndex >= 0 && prevIndex != index)
        {
            CaptureTabIssueCountsFromUi(prevIndex);
            // Auto-switch or position-chase row state is cleared only when leaving that kind of
            // tab for a different kind. Moving between two tabs of the same kind keeps the state.
            if (IsAutoSwitchQueryComboIndex(prevIndex) && !IsAutoSwitchQueryComboIndex(index))
                ResetAutoSwitchRowStates();
            if (IsPosChaseSwitchQueryComboIndex(prevIndex) && !IsPosChaseSwitchQueryComboIndex(index))
                ResetPosChaseSwitchRowStates();
        }

        if (section.FunctionQueryCombo.SelectedIndex != index)
            section.FunctionQueryCombo.SelectedIndex = index;
        SyncFunctionQueryTabHeaderStyle(section);
        LoadTabIssueCountsToUi(index);
        OnFunctionQueryModeChanged(section);
        ApplyFunctionQueryTabVisibility(section);
        // Dynamic number tabs get a status text. The smart monitor tab also clears its last sync
        // key, so the forced sync reads the external window again rather than skipping it as
        // unchanged.
        if (IsDynamicNumberQueryComboIndex(index))
        {
            if (IsSmartMonitorQueryComboIndex(index))
            {
                SetDynamicStatusText("等待读取", false);
                _smartMonitorLastSyncKey = "";
                SyncSmartMonitorFromExternalWindow(true);
            }
            else
                SetDynamicStatusText("推演完成", false);
        }
    }

    /// <summary>
    /// Builds the default table: one 10-entry array per tab, with every entry "40".
    /// </summary>
    private static string[][] CreateDefaultFunctionQueryTabIssueCounts()
    {
        var counts = new string[StatsFunctionQueryTabCount][];
        for (int t = 0; t < StatsFunctionQueryTabCount; t++)
        {
            counts[t] = new string[10];
            for (int r = 0; r < 10; r++)
                counts[t][r] = "40";
        }
        return counts;
    }

    /// <summary>
    /// Builds the key as prefix + tab + "_issue_" + row + "__", so tab 2, row 5 gives prefix +
    /// "2_issue_5__". MigrateLegacyTabIssueCounts recognises this scheme by the prefix.
    /// </summary>
    private static string TabIssueStorageKey(int tabIndex, int rowIndex)
    {
        return StatsInputsTabIssueKeyPrefix + tabIndex + "_issue_" + rowIndex + "__";
    }

    /// <summary>
    /// Copies the issue box text of visible top number rows with row index 0–9 into this tab's
    /// slots. Skipped rows keep their stored values.
    /// </summary>
    private void CaptureTabIssueCountsFromUi(int tabIndex)
    {
        if (tabIndex < 0 || tabIndex >= StatsFunctionQueryTabCount || _numberQuerySection == null)
            return;
        foreach (StatsRowUi row in _numberQuerySection.Rows)
        {
            if (row.Mode != StatsRowMode.Number || row.IssueBox == null)
                continue;
            if (!IsVisibleNumberQueryTopRow(row))
                continue;
            if (row.RowIndex < 0 || row.RowIndex >= 10)
                continue;
            _functionQueryTabIssueCounts[tabIndex][row.RowIndex] = row.IssueBox.Text ?? "";
        }
    }

    private void LoadTabIssueCountsToUi(int tabIndex)
    {
        if (tabIndex < 0 || tabIndex >= StatsFunctionQueryTabCount || _numberQuerySection == null)
            return;
        // This flag stops OnTabIssueCountChanged from writing back, and from refreshing the query,
        // for each box set here. The finally block clears it even if a setter throws.
        _syncingTabIssueCounts = true;
        try
        {
            foreach (StatsRowUi row in _numberQuerySection.Rows)
            {
                if (row.Mode != StatsRowMode.Number || row.IssueBox == null)
                    continue;
                if (!IsVisibleNumberQueryTopRow(row))
                    continue;
                if (row.RowIndex < 0 || row.RowIndex >= 10)
                    continue;
                // A null stored entry loads as "40". The box is assigned only when its text
                // differs, which avoids needless change events.
                string stored = _functionQueryTabIssueCounts[tabIndex][row.RowIndex] ?? "40";
                if (row.IssueBox.Text != stored)
                    row.IssueBox.Text = stored;
            }
        }
        finally
        {
            _syncingTabIssueCounts = false;
        }
    }

    /// <summary>
    /// A user edit is stored in the current tab's slot for that row, and then the normal
    /// input-changed handler runs. An out-of-range tab or row skips only the storage step.
    /// </summary>
    private void OnTabIssueCountChanged(StatsRowUi row)
    {
        if (_syncingTabIssueCounts || row?.IssueBox == null)
            return;
        int tab = GetFunctionQueryComboIndex();
        if (tab >= 0 && tab < StatsFunctionQueryTabCount && row.RowIndex >= 0 && row.RowIndex < 10)
            _functionQueryTabIssueCounts[tab][row.RowIndex] = row.IssueBox.Text ?? "";
        OnNumberQueryInputsChanged();
    }

    /// <summary>
    /// Accepts 1–9999 after trimming. Blank, non-numeric or out-of-range text returns the default:
    /// "0" or "abc" give the default, while " 25 " gives 25.
    /// </summary>
    private static int ParseStoredIssueCount(string text, int defaultValue)
    {
        if (string.IsNullOrWhiteSpace(text))
            return defaultValue;
        if (int.TryParse(text.Trim(), out int parsed) && parsed >= 1 && parsed <= 9999)
            return parsed;
        return defaultValue;
    }

    private int GetStoredTabIssueCount(int tabIndex, int rowIndex, int defaultValue)
    {
        if (tabIndex < 0 || tabIndex >= StatsFunctionQueryTabCount || rowIndex < 0 || rowIndex >= 10)
            return defaultValue;
        return ParseStoredIssueCount(_functionQueryTabIssueCounts[tabIndex][rowIndex], defaultValue);
    }

    /// <summary>
    /// If any key starts with the per-tab prefix, only per-tab keys are read, and any missing key
    /// keeps its current value. Otherwise each row's older single value under "Number:r:main.i" is
    /// copied to every tab, and a missing row becomes "40".
    /// </summary>
    private void MigrateLegacyTabIssueCounts(Dictionary<string, string> fields)
    {
        if (fields == null)
            return;
        bool hasPerTabKeys = false;
        foreach (string key in fields.Keys)
        {
            if (key != null && key.StartsWith(StatsInputsTabIssueKeyPrefix, StringComparison.Ordinal))
            {
                hasPerTabKeys = true;
                break;
            }
        }
        if (hasPerTabKeys)
        {
            for (int t = 0; t < StatsFunctionQueryTabCount; t++)
            {
                for (int r = 0; r < 10; r++)
                {
                    if (fields.TryGetValue(TabIssueStorageKey(t, r), out string legacy))
                        _functionQueryTabIssueCounts[t][r] = legacy ?? "40";
                }
            }
            return;
        }
        for (int r = 0; r < 10; r++)
        {
            string legacy = fields.TryGetValue("Number:" + r + ":main.i", out string v) ? v : "40";
            for (int t = 0; t < StatsFunctionQueryTabCount; t++)
                _functionQueryTabIssueCounts[t][r] = legacy ?? "40";
        }
    }

    /// <summary>
    /// Captures the active tab's UI values first so unsaved edits are included. It then writes
    /// every tab × 10 rows, with null entries written as "40".
    /// </summary>
    private void CaptureTabIssueCountsToFields(Dictionary<string, string> fields)
    {
        if (fields == null)
            return;
        int activeTab = GetFunctionQueryComboIndex();
        if (activeTab >= 0 && activeTab < StatsFunctionQueryTabCount)
            CaptureTabIssueCountsFromUi(activeTab);
        for (int t = 0; t < StatsFunctionQueryTabCount; t++)
        {
            for (int r = 0; r < 10; r++)
                fields[TabIssueStorageKey(t, r)] = _functionQueryTabIssueCounts[t][r] ?? "40";
        }
    }

    /// <summary>
    /// Ignores the tab that is already selected and hidden tabs. Usage is tracked only for the
    /// position section and for indexes that have a name.
    /// </summary>
    private void SelectFunctionQueryTab(StatsSectionUi section, int index)
    {
        if (section?.FunctionQueryCombo == null || section.FunctionQueryCombo.SelectedIndex == index || !IsFunctionQueryTabVisible(index))
            return;
        ApplyFunctionQueryTabIndex(section, index);
        if (section == _positionSection && index >= 0 && index < StatsFunctionQueryTabNames.Length)
            TrackUsage("tab_change", index, StatsFunctionQueryTabNames[index], null);
    }

    /// <summary>
    /// Sets the z-order. The combo panel comes first, then either the ClientB/dynamic AI buttons or
    /// the tab strip, and the save panel last so it ends up on top.
    /// </summary>
    private void BringFunctionQueryTabsToFront(StatsSectionUi section)
    {
        if (section?.FunctionQueryComboPanel != null)
            section.FunctionQueryComboPanel.BringToFront();
        if (UseClientBSchemeRules() || IsDynamicCaptureOnlyUi())
        {
            _clientBAiSmartTabBtn?.BringToFront();
            _clientBAiDeduceTabBtn?.BringToFront();
            if (section?.FunctionQuerySavePanel != null)
                section.FunctionQuerySavePanel.BringToFront();
            return;
        }
        if (section?.FunctionQueryTabStrip != null)
            section.FunctionQueryTabStrip.BringToFront();
        if (section?.FunctionQuerySavePanel != null)
            section.FunctionQuerySavePanel.BringToFront();
    }

    /// <summary>
    /// Clears auto-switch state on every row of every section, so each row goes back to the hybrid
    /// ranking until a new switch is triggered.
    /// </summary>
    private void ResetAutoSwitchRowStates()
    {
        foreach (StatsSectionUi section in _statsSections)
        {
            foreach (StatsRowUi row in section.Rows)
            {
                row.AutoSwitchPendingQueryNum = 0;
                row.AutoSwitchDisplayQueryNum = 0;
                row.AutoSwitchLastProcessedDraw = null;
                row.AutoSwitchNumberModeStartedDraw = null;
            }
        }
    }

    private void ResetPosChaseSwitchRowStates()
    {
        foreach (StatsSectionUi section in _statsSections)
        {
            foreach (StatsRowUi row in section.Rows)
            {
                row.PosChasePendingQueryNum = 0;
                row.PosChaseDisplayQueryNum = 0;
                row.PosChaseLastProcessedDraw = null;
                row.PosChaseNumberModeStartedDraw = null;
            }
        }
    }

    /// <summary>
    /// Each digit character is parsed on its own, so "123" gives 1, 2, 3 and "12" can never be read
    /// as twelve. Non-digits are skipped, and results of 0 or less are dropped.
    /// </summary>
    private static List<int> ParseFunctionNumbersText(string text, string lotteryCode)
    {
        var result = new List<int>();
        string raw = (text ?? "").Trim();
        for (int i = 0; i < raw.Length; i++)
        {
            char ch = raw[i];
            if (!char.IsDigit(ch))
                continue;
            int n = StatsAnalysis.ParseRecordBallNumber(ch.ToString(), lotteryCode);
            if (n > 0)
                result.Add(n);
        }
        return result;
    }

    private static int GetLatestBallAtPosition(List<DrawRecord> records, int position, string lotteryCode)
    {
        return GetBallAtPosition(records, 0, position, lotteryCode);
    }

    /// <summary>
    /// Index 0 is the latest record, which GetLatestBallAtPosition relies on, and position starts
    /// at 1. Any input out of range returns 0, which callers treat as no ball.
    /// </summary>
    private static int GetBallAtPosition(List<DrawRecord> records, int drawIndex, int position, string lotteryCode)
    {
        if (records == null || drawIndex < 0 || drawIndex >= records.Count || position < 1)
            return 0;
        DrawRecord draw = records[drawIndex];
        if (draw?.Numbers == null || position > draw.Numbers.Count)
            return 0;
        return StatsAnalysis.ParseRecordBallNumber(draw.Numbers[position - 1], lotteryCode);
    }

    /// <summary>
    /// Reads the hide count from HideCountBox. A result of 0 or less falls back to 8.
    /// </summary>
    private static int GetAutoSwitchHideCount(StatsRowUi row)
    {
        int n = ReadIssueText(row?.HideCountBox, 8, 0, 9);
        return n > 0 ? n : 8;
    }

    /// <summary>
    /// Takes the first line of each cell as its ball number, so the list keeps the display's
    /// ranking order. Empty cells, "--" cells and lines that parse to 0 or less are skipped.
    /// </summary>
    private static List<int> ExtractBallNumbersFromDisplay(string[] display, string lotteryCode)
    {
        var list = new List<int>();
        if (display == null)
            return list;
        foreach (string cell in display)
        {
            if (string.IsNullOrEmpty(cell) || cell == "--")
                continue;
            string[] lines = cell.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
                continue;
            int ball = StatsAnalysis.ParseRecordBallNumber(lines[0].Trim(), lotteryCode);
            if (ball > 0)
                list.Add(ball);
        }
        return list;
    }

    /// <summary>
    /// Returns the top hideCount balls of the hybrid ranking. It returns an empty list when there
    /// are no records or the count is not positive.
    /// </summary>
    private static List<int> GetAutoSwitchTrackedNumbers(List<DrawRecord> records, int position, int hideCount, string lotteryCode)
    {
        if (records == null || records.Count == 0 || hideCount <= 0)
            return new List<int>();
        return GetHybridRankedBallNumbers(records, position, lotteryCode)
            .Take(hideCount)
            .ToList();
    }

    private static List<int> GetPositionHotRankedBallNumbers(List<DrawRecord> records, int position, string lotteryCode)
    {
        if (records == null || records.Count == 0)
            return new List<int>();
        string[] hot = StatsAnalysis.CalcPositionHotDisplay(records, position, lotteryCode);
        return ExtractBallNumbersFromDisplay(hot, lotteryCode);
    }

    /// <summary>
    /// Same as the auto-switch version, but takes the top hideCount balls from the position-hot
    /// ranking of the records before the latest draw.
    /// </summary>
    private static List<int> ResolvePosChaseTrackedNumbers(StatsRowUi row, List<DrawRecord> recordsBeforeLatest, int position, int hideCount, string lotteryCode)
    {
        if (recordsBeforeLatest == null || recordsBeforeLatest.Count == 0 || hideCount <= 0)
            return new List<int>();
        return GetPositionHotRankedBallNumbers(recordsBeforeLatest, position, lotteryCode)
            .Take(hideCount)
            .ToList();
    }

    /// <summary>
    /// A query number outside the lottery's ball range gives the display for an all-zero 10-slot
    /// array. Otherwise it sums the counts from the top grid, and if that returns null it computes
    /// frequencies from the query records and the collected issue counts.
    /// </summary>
    private string[] ResolveNumberCountAggregateDisplay(int queryNum, string lotteryCode)
    {
        int min = StatsAnalysis.MinBallNumber(lotteryCode);
        int max = StatsAnalysis.MaxBallNumber(lotteryCode);
        if (queryNum < min || queryNum > max)
            return StatsAnalysis.BuildCountAggregateDisplay(new int[10], lotteryCode);
        int[] total = TrySumTopNumberQueryGridCounts(queryNum, lotteryCode);
        if (total == null)
        {
            int[] issueCounts = CollectNumberQueryIssueCounts();
            total = StatsAnalysis.CalcNumberCountAggregateFreq(GetStatsQueryRecords(), issueCounts, queryNum, lotteryCode);
        }
        return StatsAnalysis.BuildCountAggregateDisplay(total, lotteryCode);
    }

    /// <summary>
    /// Uses the same grid-first, records-fallback approach as the number version, but keyed by
    /// position and with no range check.
    /// </summary>
    private string[] ResolvePositionCountAggregateDisplay(int position, string lotteryCode)
    {
        int[] total = TrySumTopPositionQueryGridCounts(position, lotteryCode);
        if (total == null)
        {
            int[] issueCounts = CollectPositionQueryIssueCounts();
            total = StatsAnalysis.CalcPositionCountAggregateFreq(GetStatsQueryRecords(), issueCounts, position, lotteryCode);
        }
        return StatsAnalysis.BuildCountAggregateDisplay(total, lotteryCode);
    }

    private static List<int> GetHybridRankedBallNumbers(List<DrawRecord> records, int position, string lotteryCode)
    {
        if (records == null || records.Count == 0)
            return new List<int>();
        string[] hybrid = StatsAnalysis.CalcPositionHybridDisplay(records, position, lotteryCode);
        return ExtractBallNumbersFromDisplay(hybrid, lotteryCode);
    }

    private static List<int> ResolveAutoSwitchTrackedNumbers(StatsRowUi row, List<DrawRecord> recordsBeforeLatest, int position, int hideCount, string lotteryCode)
    {
        return GetAutoSwitchTrackedNumbers(recordsBeforeLatest, position, hideCount, lotteryCode);
    }

    /// <summary>
    /// The first hide balls, capped at the list length, go to the hidden box and the rest to the
    /// sorted box. For example, hide 8 with 10 balls puts 8 in the hidden box and the last 2 in the
    /// sorted box. An empty list clears both boxes.
    /// </summary>
    private static void UpdateRowSortedNumbersFromBallList(StatsRowUi row, List<int> balls)
    {
        if (row?.SortedNumbersBox == null)
            return;
        if (balls == null || balls.Count == 0)
        {
            row.SortedNumbersBox.Text = "";
            if (row.HiddenNumbersBox != null)
                row.HiddenNumbersBox.Text = "";
            return;
        }
        int hide = GetAutoSwitchHideCount(row);
        if (hide > balls.Count)
            hide = balls.Count;
        row.SortedNumbersBox.Text = string.Concat(balls.Skip(hide).Select(FormatFunctionBallDigit));
        if (row.HiddenNumbersBox != null)
            row.HiddenNumbersBox.Text = string.Concat(balls.Take(hide).Select(FormatFunctionBallDigit));
    }

    /// <summary>
    /// By default the row shows the hybrid display for its position. If the latest ball was not
    /// among the tracked top numbers from the earlier draws, that ball becomes pending. On the next
    /// new draw it is promoted to a displayed query number and shown with the follow display. With
    /// updateDisplay false, only the state is advanced.
    /// </summary>
    private void UpdateAutoSwitchStatsRow(
        StatsRowUi row,
        DataGridView dataGridView,
        List<DrawRecord> sessionRecords,
        string lotteryCode,
        bool updateDisplay = true)
    {
        if (row == null || dataGridView == null || row.RowIndex < 0 || row.RowIndex >= dataGridView.Rows.Count)
            return;
        if (row.Mode != StatsRowMode.Number && row.Mode != StatsRowMode.Function)
            return;

        // The number of issues to query defaults to 8 when the row gives no usable count.
        int queryIssues = ResolveStatsRowIssueCount(row, 8);
        List<DrawRecord> queryRecords = StatsAnalysis.TakeIssues(sessionRecords, queryIssues);
        int maxPosition = StatsAnalysis.MaxPosition(lotteryCode);
        // Number rows take the position from NumberBox, defaulting to row index + 1 within
        // 1..maxPosition. Function rows always use row index + 1.
        int position = row.Mode == StatsRowMode.Number
            ? ReadIssueText(row.NumberBox, row.RowIndex + 1, 1, maxPosition)
            : row.RowIndex + 1;

        // With no records or a bad position, the row is blanked and all switch state is reset, so
        // a stale pending number cannot be promoted later.
        if (queryRecords.Count == 0 || position < 1 || position > maxPosition)
        {
            if (updateDisplay)
            {
                for (int c = 0; c < 10; c++)
                    dataGridView.Rows[row.RowIndex].Cells[c].Value = "--";
                dataGridView.InvalidateRow(row.RowIndex);
                if (row.SortedNumbersBox != null)
                    row.SortedNumbersBox.Text = "";
                if (row.HiddenNumbersBox != null)
                    row.HiddenNumbersBox.Text = "";
            }
            row.AutoSwitchPendingQueryNum = 0;
            row.AutoSwitchDisplayQueryNum = 0;
            row.AutoSwitchLastProcessedDraw = null;
            row.AutoSwitchNumberModeStartedDraw = null;
            return;
        }

        string currentDraw = queryRecords[0].DrawNumber ?? "";
        int hideCount = GetAutoSwitchHideCount(row);
        // Tracked numbers come from the records before the latest one, so the latest ball is
        // tested against a ranking it did not help build.
        var recordsBeforeLatest = queryRecords.Count > 1
            ? queryRecords.Skip(1).ToList()
            : new List<DrawRecord>();
        var trackedNumbers = ResolveAutoSwitchTrackedNumbers(row, recordsBeforeLatest, position, hideCount, lotteryCode);
        var hybridDisplay = StatsAnalysis.CalcPositionHybridDisplay(queryRecords, position, lotteryCode);

        if (updateDisplay)
        {
            // The boxes use the ranking without the latest draw. When that is empty, as with a
            // single record, they fall back to the full hybrid display.
            List<int> hybridBalls = GetHybridRankedBallNumbers(recordsBeforeLatest, position, lotteryCode);
            if (hybridBalls.Count > 0)
                UpdateRowSortedNumbersFromBallList(row, hybridBalls);
            else
                UpdateRowSortedNumbersFromBallList(row, ExtractBallNumbersFromDisplay(hybridDisplay, lotteryCode));
        }

        int latestBall = GetLatestBallAtPosition(queryRecords, position, lotteryCode);
        // Only a new draw number advances the state, so repeated refreshes for the same draw never
        // promote or clear twice.
        if (!string.Equals(currentDraw, row.AutoSwitchLastProcessedDraw, StringComparison.Ordinal))
        {
            row.AutoSwitchLastProcessedDraw = currentDraw;
            // Promotes the number from the previous draw and records the draw where follow mode
            // began.
            if (row.AutoSwitchPendingQueryNum > 0)
            {
                row.AutoSwitchDisplayQueryNum = row.AutoSwitchPendingQueryNum;
                row.AutoSwitchPendingQueryNum = 0;
                row.AutoSwitchNumberModeStartedDraw = currentDraw;
            }

            // Example: draw A's ball 7 is untracked, so 7 becomes pending. On draw B, 7 is
            // promoted and the start is set to B, so it is kept unless B's ball is 7. On draw C
            // the start differs from C, so it clears. The follow display therefore lasts at most
            // one draw.
            if (row.AutoSwitchDisplayQueryNum > 0)
            {
                if (latestBall > 0 && latestBall == row.AutoSwitchDisplayQueryNum)
                {
                    row.AutoSwitchDisplayQueryNum = 0;
                    row.AutoSwitchNumberModeStartedDraw = null;
                }
                else if (!string.IsNullOrEmpty(row.AutoSwitchNumberModeStartedDraw) &&
                    !string.Equals(row.AutoSwitchNumberModeStartedDraw, currentDraw, StringComparison.Ordinal))
                {
                    row.AutoSwitchDisplayQueryNum = 0;
                    row.AutoSwitchNumberModeStartedDraw = null;
                }
            }

            // With no number on display, an untracked latest ball becomes pending. Otherwise
            // pending is cleared, and while a number is on display pending stays as it is.
            if (row.AutoSwitchDisplayQueryNum <= 0 && trackedNumbers.Count > 0 && latestBall > 0 && !trackedNumbers.Contains(latestBall))
                row.AutoSwitchPendingQueryNum = latestBall;
            else if (row.AutoSwitchDisplayQueryNum <= 0)
                row.AutoSwitchPendingQueryNum = 0;
        }

        // Shows the follow display for the chosen query number while one is active, and the hybrid
        // display of all query records otherwise.
        string[] display = row.AutoSwitchDisplayQueryNum > 0
            ? StatsAnalysis.CalcNumberFollowDisplay(queryRecords, row.AutoSwitchDisplayQueryNum, lotteryCode)
            : hybridDisplay;

        if (updateDisplay)
        {
            for (int c = 0; c < 10; c++)
                dataGridView.Rows[row.RowIndex].Cells[c].Value = display[c];
            dataGridView.InvalidateRow(row.RowIndex);
        }
    }

    /// <summary>
    /// Display priority: first the aggregate for the chased query number, then the position
    /// aggregate for function rows on the section's second grid, and otherwise the position-hot
    /// display of the given records.
    /// </summary>
    private string[] ResolvePosChaseSwitchDisplay(StatsRowUi row, List<DrawRecord> list, int position, string lotteryCode)
    {
        if (row.PosChaseDisplayQueryNum > 0)
            return ResolveNumberCountAggregateDisplay(row.PosChaseDisplayQueryNum, lotteryCode);
        if (row.Mode == StatsRowMode.Function && row.Grid == row.Section?.SecondGrid)
            return ResolvePositionCountAggregateDisplay(position, lotteryCode);
        return StatsAnalysis.CalcPositionHotDisplay(list, position, lotteryCode);
    }
}
