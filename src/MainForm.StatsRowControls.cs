/*
 * Builds the input panel for each statistics row and wires its text boxes and buttons back into
 * the row refresh methods, with the controls chosen by the row's mode. It also handles the refresh
 * that runs when draw records arrive. SetAllDrawRecords stores a copy sorted by draw number,
 * newest first. GetStatsQueryRecords prefers that copy over the last session list.
 * UpdateTodayNumberStats compares the latest draw number with two stored keys to decide whether to
 * reset the AI caches, show progress text and refresh every row inside a layout suspension. The
 * remaining methods map the smart AI model combo index to provider, model and Doubao endpoint
 * fields in _appSettings and back, and prompt for a Doubao endpoint id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Returns a new StatsRowUi whose ControlPanel holds the mode's controls at vertical offset
        /// y. The panel is not added to any parent here. defaultIssues fills the issue box and
        /// defaultPosition fills the number or position box. Most event handlers close over the
        /// returned row, so they read its Section and Grid when they fire, not when the row is
        /// built.
        /// </summary>
        private StatsRowUi CreateStatsRowControls(
            StatsSectionUi section,
            StatsRowMode mode,
            int y,
            int defaultIssues,
            int defaultPosition,
            int rowIndex)
        {
            // Section is stored on the row because the Function and hide-count handlers check
            // row.Section and its FunctionQueryCombo before doing anything.
            var row = new StatsRowUi
            {
                Mode = mode,
                RowIndex = rowIndex,
                Section = section
            };

            // The panel starts at StatsCtrlPanelWidth. The Number, Position and Function cases
            // widen it to StatsFuncCtrlPanelWidth to make room for the sorted-number controls
            // added at the end of those cases.
            row.ControlPanel = new Panel
            {
                Location = new Point(StatsCtrlLeft, y),
                Size = new Size(StatsCtrlPanelWidth, StatsCtrlPanelHeight),
                BackColor = Color.FromArgb(245, 245, 245),
                ForeColor = Color.FromArgb(30, 40, 55)
            };

            switch (mode)
            {
                // Cycle rows get only a label and an issue box with no TextChanged handler, so an
                // edit takes effect only through the query button added after the switch.
                case StatsRowMode.Cycle:
                    AddCtrlLabel(row.ControlPanel, "期", StatsCycleIssueLabelX, 11, 18);
                    row.IssueBox = CreateIssueTextBox(defaultIssues.ToString(), StatsCycleIssueBoxX, 8, 48);
                    row.ControlPanel.Controls.Add(row.IssueBox);
                    break;
                // Number rows pair a visible number box with a hidden MidBox that starts at "0";
                // both raise OnNumberQueryInputsChanged, even while MidBox is hidden.
                case StatsRowMode.Number:
                    row.ControlPanel.Width = StatsFuncCtrlPanelWidth;
                    row.PrefixLabel = new Label
                    {
                        Text = "号码",
                        AutoSize = false,
                        Size = new Size(30, 18),
                        Location = new Point(StatsPrefixLabelX, 11),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Font = row.ControlPanel.Font,
                        ForeColor = Color.FromArgb(30, 40, 55)
                    };
                    row.ControlPanel.Controls.Add(row.PrefixLabel);
                    row.NumberBox = CreateIssueTextBox(
                        defaultPosition.ToString(),
                        StatsPrefixBoxX, 8, 28);
                    row.ControlPanel.Controls.Add(row.NumberBox);
                    row.MidBox = CreateIssueTextBox("0", StatsNumberMidBoxX, 8, StatsNumberMidBoxWidth);
                    row.MidBox.Visible = false;
                    row.ControlPanel.Controls.Add(row.MidBox);
                    row.IssueLabel = new Label
                    {
                        Text = "期",
                        AutoSize = false,
                        Size = new Size(18, 18),
                        Location = new Point(StatsIssueLabelX, 11),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Font = row.ControlPanel.Font
                    };
                    row.ControlPanel.Controls.Add(row.IssueLabel);
                    row.IssueBox = CreateIssueTextBox(
                        defaultIssues.ToString(),
                        StatsIssueBoxX, 8, 48);
                    row.ControlPanel.Controls.Add(row.IssueBox);
                    // The issue box reports its own row to OnTabIssueCountChanged, while the
                    // number and mid boxes call the parameterless OnNumberQueryInputsChanged.
                    row.IssueBox.TextChanged += (s, e) => OnTabIssueCountChanged(row);
                    row.NumberBox.TextChanged += (s, e) => OnNumberQueryInputsChanged();
                    row.MidBox.TextChanged += (s, e) => OnNumberQueryInputsChanged();
                    // Each synced control gets its own tag: "mid" and "issue" here, "hide" for the
                    // hide-count box and "all" for the Number-mode query button.
                    AttachChaseQueryRightClickSync(row.MidBox, row, "mid");
                    AttachChaseQueryRightClickSync(row.IssueBox, row, "issue");
                    // Labels sit at y 11 and inputs at y 8, matching the offsets used by every
                    // other control on the panel.
                    AddRowSortedNumbersControls(row, 11, 8);
                    break;
                // Position rows send edits to either the position box or the issue box through the
                // same OnPositionQueryInputsChanged call.
                case StatsRowMode.Position:
                    row.ControlPanel.Width = StatsFuncCtrlPanelWidth;
                    AddCtrlLabel(row.ControlPanel, "赛道", StatsPrefixLabelX, 11, 30);
                    row.PositionBox = CreateIssueTextBox(
                        defaultPosition.ToString(),
                        StatsPrefixBoxX, 8, 28);
                    row.ControlPanel.Controls.Add(row.PositionBox);
                    AddCtrlLabel(row.ControlPanel, "期", StatsNumberIssueLabelX, 11, 18);
                    row.IssueBox = CreateIssueTextBox(
                        defaultIssues.ToString(),
                        StatsNumberIssueBoxX, 8, 48);
                    row.ControlPanel.Controls.Add(row.IssueBox);
                    row.IssueBox.TextChanged += (s, e) => OnPositionQueryInputsChanged();
                    row.PositionBox.TextChanged += (s, e) => OnPositionQueryInputsChanged();
                    AddRowSortedNumbersControls(row, 11, 8);
                    break;
                // Function rows create MidBox, IssueLabel, IssueBox and QueryBtn hidden, and
                // MidBox is also read-only at a fixed x of 64. Only the position box and the
                // sorted-number controls are visible at first.
                case StatsRowMode.Function:
                    row.ControlPanel.Width = StatsFuncCtrlPanelWidth;
                    row.PrefixLabel = new Label
                    {
                        Text = "位置",
                        AutoSize = false,
                        Size = new Size(30, 18),
                        Location = new Point(StatsPrefixLabelX, 11),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Font = row.ControlPanel.Font,
                        ForeColor = Color.FromArgb(30, 40, 55)
                    };
                    row.ControlPanel.Controls.Add(row.PrefixLabel);
                    row.PositionBox = CreateIssueTextBox(
                        defaultPosition.ToString(),
                        StatsPrefixBoxX, 8, 28);
                    row.ControlPanel.Controls.Add(row.PositionBox);
                    row.MidBox = CreateIssueTextBox("", 64, 8, 28);
                    row.MidBox.Visible = false;
                    row.MidBox.ReadOnly = true;
                    row.ControlPanel.Controls.Add(row.MidBox);
                    row.IssueLabel = new Label
                    {
                        Text = "期",
                        AutoSize = false,
                        Size = new Size(18, 18),
                        Location = new Point(StatsNumberIssueLabelX, 11),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Font = row.ControlPanel.Font,
                        Visible = false
                    };
                    row.ControlPanel.Controls.Add(row.IssueLabel);
                    row.IssueBox = CreateIssueTextBox(
                        defaultIssues.ToString(),
                        StatsNumberIssueBoxX, 8, 48);
                    row.IssueBox.Visible = false;
                    row.ControlPanel.Controls.Add(row.IssueBox);
                    // Function mode builds its own hidden query button here because the shared
                    // button block after the switch skips this mode.
                    row.QueryBtn = new Button
                    {
                        Text = "查",
                        Size = new Size(36, 22),
                        Location = new Point(StatsNumberQueryBtnX, 8),
                        Font = Font,
                        Visible = false
                    };
                    row.QueryBtn.Click += (s, e) => OnStatsRowQueryClicked(row);
                    row.ControlPanel.Controls.Add(row.QueryBtn);
                    // A position edit refreshes the row only when the section has a function query
                    // combo and the row is bound to the section's SecondGrid; rows bound to the
                    // primary grid ignore the edit.
                    row.PositionBox.TextChanged += (s, e) =>
                    {
                        if (row.Section != null && row.Section.FunctionQueryCombo != null
                            && ReferenceEquals(row.Grid, row.Section.SecondGrid))
                            UpdateStatsRow(row);
                    };
                    // An issue edit also needs those two conditions, and in addition the combo
                    // must be on a recent-number, linked-number or smart-AI-like query. Any other
                    // query ignores issue-count changes.
                    row.IssueBox.TextChanged += (s, e) =>
                    {
                        if (row.Section != null && row.Section.FunctionQueryCombo != null
                            && ReferenceEquals(row.Grid, row.Section.SecondGrid))
                        {
                            int ix = row.Section.FunctionQueryCombo.SelectedIndex;
                            if (IsRecentNumberQueryComboIndex(ix) || IsLinkedNumberQueryComboIndex(ix)
                                || IsSmartAiLikeQueryComboIndex(ix))
                                UpdateStatsRow(row);
                        }
                    };
                    // The compact variant delegates to the same layout, so Function rows end up
                    // with the same sorted-number controls as Number and Position rows.
                    AddRowSortedNumbersControlsCompact(row, 11, 8);
                    break;
            }

            // The x position is picked per mode: Cycle uses StatsCycleQueryBtnX, Position uses
            // StatsNumberQueryBtnX, and Number falls through to the default StatsQueryBtnX.
            if (mode != StatsRowMode.Function)
            {
                int queryX = StatsQueryBtnX;
                switch (mode)
                {
                    case StatsRowMode.Cycle: queryX = StatsCycleQueryBtnX; break;
                    case StatsRowMode.Position: queryX = StatsNumberQueryBtnX; break;
                }
                row.QueryBtn = new Button
                {
                    Text = "查",
                    Size = new Size(36, 22),
                    Location = new Point(queryX, 8),
                    Font = this.Font
                };
                row.QueryBtn.Click += (s, e) => OnStatsRowQueryClicked(row);
                // Only the Number-mode query button joins the right-click sync, under the "all"
                // tag.
                if (mode == StatsRowMode.Number)
                    AttachChaseQueryRightClickSync(row.QueryBtn, row, "all");
                row.ControlPanel.Controls.Add(row.QueryBtn);
            }

            return row;
        }

        /// <summary>
        /// Produces exactly the same controls as AddRowSortedNumbersControls with the same offsets.
        /// </summary>
        private void AddRowSortedNumbersControlsCompact(StatsRowUi row, int labelY, int inputY)
        {
            AddRowSortedNumbersControls(row, labelY, inputY);
        }

        /// <summary>
        /// Adds, left to right, a numbers label, a read-only sorted-numbers box, a hide-count label
        /// and box, a highlighted hidden-numbers box and a paste button that starts hidden.
        /// Clicking either numbers box copies its contents through CopyFunctionNumbersBox.
        /// </summary>
        private void AddRowSortedNumbersControls(StatsRowUi row, int labelY, int inputY)
        {
            row.SortedNumbersLabel = AddCtrlLabel(
                row.ControlPanel,
                "号码",
                StatsFuncNumbersLabelX,
                labelY,
                StatsFuncNumbersLabelWidth);

            row.SortedNumbersBox = CreateDisplayTextBox("", StatsFuncNumbersBoxX, inputY, StatsFuncNumbersBoxWidth);
            row.SortedNumbersBox.Click += (s, e) => CopyFunctionNumbersBox(row.SortedNumbersBox);
            row.ControlPanel.Controls.Add(row.SortedNumbersBox);

            row.HideCountLabel = AddCtrlLabel(
                row.ControlPanel,
                "码",
                StatsFuncCountLabelX,
                labelY,
                StatsFuncCountLabelWidth);
            row.HideCountBox = CreateIssueTextBox("0", StatsFuncCountBoxX, inputY, StatsFuncCountBoxWidth);
            // Handling is skipped entirely while _suppressDynamicHideCountSync is set, so writes
            // made under that flag trigger nothing. Otherwise the first matching combo test wins.
            // Recent, linked, auto-switch and position-chase queries redo the whole row. Dynamic
            // queries rebuild only the dynamic sorted box, passing -1, -1. Every other case,
            // including a missing section or combo, rebuilds just the sorted box.
            row.HideCountBox.TextChanged += (s, e) =>
            {
                if (!_suppressDynamicHideCountSync)
                {
                    if (row.Section != null && row.Section.FunctionQueryCombo != null
                        && IsRecentNumberQueryComboIndex(row.Section.FunctionQueryCombo.SelectedIndex))
                        UpdateStatsRow(row);
                    else if (row.Section != null && row.Section.FunctionQueryCombo != null
                        && IsLinkedNumberQueryComboIndex(row.Section.FunctionQueryCombo.SelectedIndex))
                        UpdateStatsRow(row);
                    else if (row.Section != null && row.Section.FunctionQueryCombo != null
                        && (IsAutoSwitchQueryComboIndex(row.Section.FunctionQueryCombo.SelectedIndex)
                            || IsPosChaseSwitchQueryComboIndex(row.Section.FunctionQueryCombo.SelectedIndex)))
                        UpdateStatsRow(row);
                    else if (row.Section != null && row.Section.FunctionQueryCombo != null
                        && IsDynamicNumberQueryComboIndex(row.Section.FunctionQueryCombo.SelectedIndex))
                        UpdateDynamicNumberSortedNumbersBox(row, -1, -1);
                    else
                        UpdateRowSortedNumbersBox(row);
                }
            };
            // A double-click hands the row to FillHideCountBelow, and the box also joins
            // right-click sync under the "hide" tag.
            row.HideCountBox.DoubleClick += (s, e) => FillHideCountBelow(row);
            AttachChaseQueryRightClickSync(row.HideCountBox, row, "hide");
            row.ControlPanel.Controls.Add(row.HideCountBox);

            row.HiddenNumbersBox = CreateCenterHighlightTextBox("", StatsFuncHiddenNumbersBoxX, inputY, StatsFuncHiddenNumbersBoxWidth);
            row.HiddenNumbersBox.Click += (s, e) =>
                CopyFunctionNumbersBox(row.HiddenNumbersBox);
            row.ControlPanel.Controls.Add(row.HiddenNumbersBox);

            // The paste button starts hidden and, when clicked, passes its row to
            // PasteToHiddenNumbersBox.
            row.PasteBtn = new Button
            {
                Text = "粘贴",
                Size = new Size(StatsFuncPasteBtnWidth, 22),
                Location = new Point(StatsFuncPasteBtnX, inputY),
                Font = this.Font,
                Visible = false
            };
            row.PasteBtn.Click += (s, e) => PasteToHiddenNumbersBox(row);
            row.ControlPanel.Controls.Add(row.PasteBtn);
        }

        /// <summary>
        /// Creates a fixed 18-pixel-high, left-aligned label that takes the parent's font, adds it
        /// to the parent and returns it so callers can keep a reference.
        /// </summary>
        private static Label AddCtrlLabel(
            Control parent, string text, int x, int y, int width)
        {
            var lbl = new Label
            {
                Text = text,
                AutoSize = false,
                Size = new Size(width, 18),
                Location = new Point(x, y),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = parent.Font,
                ForeColor = Color.FromArgb(30, 40, 55)
            };
            parent.Controls.Add(lbl);
            return lbl;
        }

        /// <summary>
        /// Returns an editable, centred, 20-pixel-high text box in the form's font. It is not added
        /// to any parent, so each caller adds it to its panel.
        /// </summary>
        private TextBox CreateIssueTextBox(string text, int x, int y, int width)
        {
            return new TextBox
            {
                Text = text,
                Width = width,
                Height = 20,
                Location = new Point(x, y),
                Font = this.Font,
                TextAlign = HorizontalAlignment.Center,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// A read-only text box normally paints a grey background, so setting BackColor and
        /// ForeColor explicitly keeps the display box white with black text.
        /// </summary>
        private TextBox CreateDisplayTextBox(string text, int x, int y, int width)
        {
            return new TextBox
            {
                Text = text,
                Width = width,
                Height = 20,
                Location = new Point(x, y),
                Font = this.Font,
                ReadOnly = true,
                BackColor = Color.White,
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Returns the custom highlight box with only text, size, position and font set. Its
        /// display behaviour comes from the CenterHighlightTextBox class.
        /// </summary>
        private CenterHighlightTextBox CreateCenterHighlightTextBox(string text, int x, int y, int width)
        {
            return new CenterHighlightTextBox
            {
                Text = text,
                Width = width,
                Height = 20,
                Location = new Point(x, y),
                Font = this.Font
            };
        }

        /// <summary>
        /// Parses the trimmed box text and clamps it to [min, max]. A null box or unparsable text
        /// returns defaultValue without clamping. For example, " 120 " with min 1 and max 100 gives
        /// 100, "0" gives 1, and "abc" gives defaultValue.
        /// </summary>
        private static int ReadIssueText(TextBox box, int defaultValue, int min, int max)
        {
            if (box == null) return defaultValue;
            int v;
            if (!int.TryParse((box.Text ?? "").Trim(), out v)) return defaultValue;
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Returns true once the time since the newest draw reaches the expected interval plus a
        /// grace period. The grace is 1 second in capture-only or client-B scheme mode and
        /// DrawPublishDelaySeconds otherwise. For example, with a 60-second interval and grace 1, a
        /// draw at 10:00:00 triggers polling from 10:01:01. No draw time at all (MinValue) polls at
        /// once, and a null profile never polls.
        /// </summary>
        private bool ShouldPollRemoteForNewDraw(List<DrawRecord> records, ProfileConfig profile)
        {
            if (profile == null) return false;
            int intervalSec = GetExpectedDrawIntervalSeconds(profile.LotteryCode);
            DateTime latest = GetLatestDrawTime(records);
            if (latest == DateTime.MinValue) return true;
            int grace = (IsDynamicCaptureOnlyUi() || UseClientBSchemeRules()) ? 1 : DrawPublishDelaySeconds;
            return (DateTime.Now - latest).TotalSeconds >= intervalSec + grace;
        }

        /// <summary>
        /// Picks the record with the numerically largest draw number and returns its original
        /// string. Null records, empty numbers and non-numeric numbers are skipped, and on a tie
        /// the first one seen is kept. For example, "1002" beats "999", although an ordinal string
        /// comparison would pick "999". It returns "" when nothing parses.
        /// </summary>
        private static string GetLatestDrawNumber(List<DrawRecord> records)
        {
            if (records == null || records.Count == 0)
                return "";

            DrawRecord best = null;
            decimal bestNo = decimal.MinValue;
            foreach (DrawRecord r in records)
            {
                if (r == null || string.IsNullOrEmpty(r.DrawNumber)) continue;
                decimal n;
                if (!decimal.TryParse(r.DrawNumber, out n)) continue;
                if (n > bestNo)
                {
                    bestNo = n;
                    best = r;
                }
            }
            return best != null ? best.DrawNumber : "";
        }

        /// <summary>
        /// Null or empty input resets the list to a new empty list. Otherwise records whose
        /// DrawNumber does not parse as a decimal are dropped, and the rest are ordered by numeric
        /// value, largest first.
        /// </summary>
        private void SetAllDrawRecords(List<DrawRecord> records)
        {
            if (records == null || records.Count == 0)
            {
                _allDrawRecords = new List<DrawRecord>();
                return;
            }

            _allDrawRecords = records
                .Where(r => decimal.TryParse(r.DrawNumber, out _))
                .OrderByDescending(r => decimal.Parse(r.DrawNumber))
                .ToList();
        }

        /// <summary>
        /// Returns the full sorted list when it has any records. Otherwise it falls back to the
        /// last session list, or to a new empty list if neither has been set.
        /// </summary>
        private List<DrawRecord> GetStatsQueryRecords()
        {
            if (_allDrawRecords != null && _allDrawRecords.Count > 0)
                return _allDrawRecords;
            return _lastSessionRecords ?? new List<DrawRecord>();
        }

        /// <summary>
        /// Stores the session records, then works out the latest draw number: it uses the argument
        /// when it is non-empty, or else the DrawNumber of the first session record. Two keys are
        /// compared with that number. _smartAiCacheDrawKey drives the AI cache reset, and
        /// _dynamicStatusDrawKey drives the progress text. When smartAiRunning ends up true, no row
        /// is refreshed and only the status key advances.
        /// </summary>
        private void UpdateTodayNumberStats(
            List<DrawRecord> sessionRecords,
            string latestDrawNumber = null)
        {
            _lastSessionRecords = sessionRecords ?? new List<DrawRecord>();

            string latestNumber = latestDrawNumber;
            if (string.IsNullOrEmpty(latestNumber))
                latestNumber = _lastSessionRecords.Count > 0
                    ? (_lastSessionRecords[0].DrawNumber ?? "")
                    : "";

            // An empty latest number never counts as a new draw, so an empty record list leaves
            // the AI caches untouched.
            bool isNewDraw = !string.IsNullOrEmpty(latestNumber)
                && latestNumber != _smartAiCacheDrawKey;
            if (isNewDraw)
            {
                _smartAiCacheDrawKey = latestNumber;
                _smartAiCache.Clear();
                _aiCaptureRetryCounts.Clear();
                ResetSmartAiPredictQueue(true);
            }

            bool captureDyn = IsDynamicCaptureOnlyUi();
            bool smartOn = captureDyn
                && IsSmartNumberQueryComboIndex(GetFunctionQueryComboIndex());

            // Progress text is shown only once per draw number, because _dynamicStatusDrawKey is
            // set to it at the end of both branches below.
            bool showDynamicProgress = !string.IsNullOrEmpty(latestNumber)
                && latestNumber != _dynamicStatusDrawKey;
            // This starts as the normal AI-predict check, and the two overrides that follow force
            // it for the smart query in capture-only mode. There, a repeated draw counts as
            // running, so rows are not refreshed, while a new draw counts as not running, so rows
            // are refreshed.
            bool smartAiRunning = !isNewDraw
                && _smartAiPredictEnabled
                && IsSmartAiPredictActive()
                && IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex());
            if (smartOn && !isNewDraw)
                smartAiRunning = true;
            if (smartOn && isNewDraw)
                smartAiRunning = false;
            bool needSmartInline = showDynamicProgress
                && !smartAiRunning
                && IsDynamicNumberQueryComboIndex(GetFunctionQueryComboIndex())
                && !IsSmartMonitorQueryComboIndex(GetFunctionQueryComboIndex());

            if (needSmartInline)
            {
                SetDynamicStatusText("正在推演.....", true);
                // DoEvents lets the progress text paint before the row updates, which run
                // synchronously on this thread.
                System.Windows.Forms.Application.DoEvents();
            }

            if (!smartAiRunning)
            {
                // Layout of every grid is suspended before the loop. The finally block resumes it,
                // so a failing row update cannot leave the grids suspended.
                BeginStatsGridBatchUpdate();
                try
                {
                    int comboIndex = GetFunctionQueryComboIndex();
                    _smartMonitorExternalApplied = false;
                    // The shared dynamic scheme state advances only outside capture-only mode and
                    // outside the smart-monitor query, using the same records the rows are queried
                    // from.
                    if (!captureDyn && !IsSmartMonitorQueryComboIndex(comboIndex))
                    {
                        AdvanceDynamicSharedSchemeState(GetStatsQueryRecords(), CurrentProfile()?.LotteryCode ?? "");
                    }
                    bool countMode = IsCountQueryComboIndex(comboIndex);
                    foreach (StatsSectionUi section in _statsSections)
                    {
                        foreach (StatsRowUi row in section.Rows)
                        {
                            // In count mode, Function rows on the second grid are skipped in the
                            // loop and filled afterwards by UpdateFunctionNumberCountQueryRows.
                            if (countMode && row.Mode == StatsRowMode.Function
                                && ReferenceEquals(row.Grid, section.SecondGrid))
                                continue;
                            UpdateStatsRow(row);
                        }
                    }
                    if (countMode)
                        UpdateFunctionNumberCountQueryRows();
                    RefreshQueryListHighlight();
                }
                finally
                {
                    EndStatsGridBatchUpdate();
                    // Recording the key here, even after an exception, means a repeat call with
                    // the same draw number does not show progress again.
                    if (!string.IsNullOrEmpty(latestNumber))
                        _dynamicStatusDrawKey = latestNumber;
                    if (needSmartInline)
                        SetDynamicStatusText("推演完成", false);
                    RefreshOutputQueryPageIfVisible();
                }
            }
            else if (!string.IsNullOrEmpty(latestNumber))
            {
                _dynamicStatusDrawKey = latestNumber;
            }

            ProfileConfig profile = CurrentProfile();
            string profCode = profile != null ? profile.LotteryCode : "";
            // Inactive switch state machines advance on every call outside capture-only mode,
            // whether or not the rows were refreshed.
            if (!captureDyn)
                AdvanceInactiveSwitchStateMachines(profCode);

            if (!captureDyn
                && IsSmartNumberQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                RefreshSmartNumberDeductionTabStats(_positionSection);
                RefreshSmartNumberIssueBox(_positionSection);
            }

            // Parallel prediction starts only on a new draw when an API key is set and prediction
            // is enabled. This runs after the caches and queue were reset above.
            if (isNewDraw
                && IsSmartAiApiKeyConfigured()
                && _smartAiPredictEnabled)
            {
                SetSmartAiKeyStatus("新开奖推演", Color.FromArgb(0, 70, 160));
                if (_statusLabel != null)
                    _statusLabel.Text = "第 " + latestNumber + " 期已开，AI正在推演下一期...";
                EnsureSmartAiParallelPredict();
            }
        }

        /// <summary>
        /// Every call must be paired with EndStatsGridBatchUpdate, and _statsSections must not
        /// change in between, or some grids stay suspended.
        /// </summary>
        private void BeginStatsGridBatchUpdate()
        {
            foreach (StatsSectionUi section in _statsSections)
            {
                if (section.Grid != null)
                    section.Grid.SuspendLayout();
                if (section.SecondGrid != null)
                    section.SecondGrid.SuspendLayout();
            }
        }

        /// <summary>
        /// ResumeLayout(false) ends the suspension without forcing an immediate layout pass.
        /// </summary>
        private void EndStatsGridBatchUpdate()
        {
            foreach (StatsSectionUi section in _statsSections)
            {
                if (section.Grid != null)
                    section.Grid.ResumeLayout(false);
                if (section.SecondGrid != null)
                    section.SecondGrid.ResumeLayout(false);
            }
        }

        /// <summary>
        /// Missing settings, a null key and a whitespace-only key all count as not configured.
        /// </summary>
        private bool IsSmartAiApiKeyConfigured()
        {
            string key = _appSettings != null ? (_appSettings.SmartAiApiKey ?? "") : "";
            return key.Trim().Length > 0;
        }

        /// <summary>
        /// Null settings pass null to NormalizeProvider, so the provider is whatever that method
        /// returns for null.
        /// </summary>
        private string GetSmartAiProvider()
        {
            return SmartAiClient.NormalizeProvider(_appSettings != null
                ? _appSettings.SmartAiProvider : null);
        }

        /// <summary>
        /// For Doubao, the saved endpoint of the active tier wins. If that is blank, the raw
        /// SmartAiModel is used, trimmed, without normalisation. Every other provider goes through
        /// NormalizeModel.
        /// </summary>
        private string GetSmartAiModel()
        {
            if (GetSmartAiProvider() == "doubao")
            {
                // 豆包 Lite / Pro（ep-… 优先用该档已保存的接入点）
                string ep = GetActiveDoubaoEndpoint();
                if (ep.Length > 0)
                    return ep;
                return _appSettings != null ? (_appSettings.SmartAiModel ?? "").Trim() : "";
            }
            return SmartAiClient.NormalizeModel(
                _appSettings != null ? _appSettings.SmartAiModel : null,
                GetSmartAiProvider());
        }

        /// <summary>
        /// Doubao labels show only the tier. Other providers show the provider display name,
        /// followed by "·" and the model when one is set.
        /// </summary>
        private string GetSmartAiPlatformLabel()
        {
            if (GetSmartAiProvider() == "doubao")
                return IsDoubaoProTier() ? "豆包·Pro" : "豆包·Lite";
            string model = GetSmartAiModel();
            if (string.IsNullOrEmpty(model))
                return SmartAiClient.GetProviderDisplayName(GetSmartAiProvider());
            return SmartAiClient.GetProviderDisplayName(GetSmartAiProvider())
                + "·" + model;
        }

        // 推演模型下拉：4=豆包·Lite，5=豆包·Pro
        private static bool IsDoubaoLiteComboIndex(int index) { return index == 4; }
        /// <summary>
        /// Index 5 is the Pro entry described by the comment above.
        /// </summary>
        private static bool IsDoubaoProComboIndex(int index) { return index == 5; }
        /// <summary>
        /// True for the two Doubao entries, indexes 4 and 5.
        /// </summary>
        private static bool IsDoubaoComboIndex(int index)
        {
            return IsDoubaoLiteComboIndex(index) || IsDoubaoProComboIndex(index);
        }

        /// <summary>
        /// Only "pro", in any letter case, selects the Pro tier. Null, blank or any other value is
        /// treated as Lite.
        /// </summary>
        private bool IsDoubaoProTier()
        {
            return string.Equals(_appSettings != null ? _appSettings.SmartAiDoubaoTier : null,
                "pro", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed endpoint stored for the active tier, or "" when it or the settings
        /// are missing.
        /// </summary>
        private string GetActiveDoubaoEndpoint()
        {
            if (IsDoubaoProTier())
                return (_appSettings != null ? _appSettings.SmartAiDoubaoProEp ?? "" : "").Trim();
            return (_appSettings != null ? _appSettings.SmartAiDoubaoLiteEp ?? "" : "").Trim();
        }

        /// <summary>
        /// Creates the settings object if it is missing. It stores the trimmed endpoint, which may
        /// be "", in the tier's slot, switches the tier, forces the provider to doubao and mirrors
        /// the endpoint into SmartAiModel so GetSmartAiModel finds it either way.
        /// </summary>
        private void SetActiveDoubaoEndpoint(string endpoint, bool isPro)
        {
            if (_appSettings == null) _appSettings = new AppSettings();
            string ep = (endpoint ?? "").Trim();
            if (isPro)
            {
                _appSettings.SmartAiDoubaoProEp = ep;
                _appSettings.SmartAiDoubaoTier = "pro";
            }
            else
            {
                _appSettings.SmartAiDoubaoLiteEp = ep;
                _appSettings.SmartAiDoubaoTier = "lite";
            }
            _appSettings.SmartAiProvider = "doubao";
            _appSettings.SmartAiModel = ep;
        }

        /// <summary>
        /// This only applies to the Doubao provider. A blank tier becomes "lite". If SmartAiModel
        /// holds an ep- id and both tier slots are blank, the id is moved into the Lite slot. After
        /// that the Lite slot is no longer blank, so a second run changes nothing.
        /// </summary>
        private void MigrateDoubaoSettings()
        {
            if (_appSettings == null) return;
            if (GetSmartAiProvider() != "doubao") return;
            if (string.IsNullOrWhiteSpace(_appSettings.SmartAiDoubaoTier))
                _appSettings.SmartAiDoubaoTier = "lite";
            if (IsDoubaoEndpointModel(_appSettings.SmartAiModel)
                && string.IsNullOrWhiteSpace(_appSettings.SmartAiDoubaoLiteEp)
                && string.IsNullOrWhiteSpace(_appSettings.SmartAiDoubaoProEp))
            {
                _appSettings.SmartAiDoubaoLiteEp = _appSettings.SmartAiModel.Trim();
                _appSettings.SmartAiDoubaoTier = "lite";
            }
        }

        /// <summary>
        /// This is the inverse of ApplySmartAiModelComboIndex for Doubao (4 or 5 by tier), zhipu
        /// (6) and siliconflow (7). Any other provider takes the index that IndexOfDeepSeekModel
        /// returns for the stored model.
        /// </summary>
        private int ResolveSmartAiModelComboIndex()
        {
            string p = GetSmartAiProvider();
            if (p == "doubao")
                return IsDoubaoProTier() ? 5 : 4;
            if (p == "zhipu")
                return 6;
            if (p == "siliconflow")
                return 7;
            return SmartAiClient.IndexOfDeepSeekModel(_appSettings != null ? _appSettings.SmartAiModel : null);
        }

        /// <summary>
        /// Does nothing when settings are missing. Index 0 and any index outside 1 to 7 fall to the
        /// default deepseek-v4-flash model. The Doubao cases copy the tier's saved endpoint, which
        /// can be "", into SmartAiModel.
        /// </summary>
        private void ApplySmartAiModelComboIndex(int index)
        {
            if (_appSettings == null) return;
            switch (index)
            {
                case 1:
                    _appSettings.SmartAiProvider = "deepseek";
                    _appSettings.SmartAiModel = "deepseek-v4-pro";
                    break;
                case 2:
                    _appSettings.SmartAiProvider = "deepseek";
                    _appSettings.SmartAiModel = "deepseek-chat";
                    break;
                case 3:
                    _appSettings.SmartAiProvider = "deepseek";
                    _appSettings.SmartAiModel = "deepseek-reasoner";
                    break;
                case 4:
                    _appSettings.SmartAiProvider = "doubao";
                    _appSettings.SmartAiDoubaoTier = "lite";
                    _appSettings.SmartAiModel = (_appSettings.SmartAiDoubaoLiteEp ?? "").Trim();
                    break;
                case 5:
                    _appSettings.SmartAiProvider = "doubao";
                    _appSettings.SmartAiDoubaoTier = "pro";
                    _appSettings.SmartAiModel = (_appSettings.SmartAiDoubaoProEp ?? "").Trim();
                    break;
                case 6:
                    _appSettings.SmartAiProvider = "zhipu";
                    _appSettings.SmartAiModel = "glm-4-flash";
                    break;
                case 7:
                    _appSettings.SmartAiProvider = "siliconflow";
                    _appSettings.SmartAiModel = "Qwen/Qwen2.5-7B-Instruct";
                    break;
                default:
                    _appSettings.SmartAiProvider = "deepseek";
                    _appSettings.SmartAiModel = "deepseek-v4-flash";
                    break;
            }
        }

        /// <summary>
        /// Leading and trailing whitespace is ignored and the "ep-" prefix test ignores case, so "
        /// EP-abc" counts as an endpoint id.
        /// </summary>
        private static bool IsDoubaoEndpointModel(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return false;
            return model.Trim().StartsWith("ep-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows a modal dialog for the Lite or Pro endpoint id. It returns false on cancel, or
        /// after a warning when the entry does not start with "ep-". On success it stores the id
        /// through SetActiveDoubaoEndpoint, which also switches provider and tier, and returns
        /// true.
        /// </summary>
        private bool PromptDoubaoEndpointModel(bool isPro)
        {
            using (Form dlg = new Form())
            {
                dlg.Text = isPro ? "豆包 Pro 接入点" : "豆包 Lite 接入点";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(360, 136);
                dlg.Font = this.Font;

                Label lbl = new Label
                {
                    Text = isPro
                        ? "请填写 Pro 接入点（建议 Doubao-pro / seed 标准版）："
                        : "请填写 Lite 接入点（建议 Doubao-lite / seed-lite）：",
                    AutoSize = false,
                    Size = new Size(328, 36),
                    Location = new Point(16, 12)
                };
                // The saved endpoint pre-fills the box only when it is a valid ep- id. Anything
                // else starts the box empty.
                string lastEp = isPro
                    ? ((_appSettings != null) ? _appSettings.SmartAiDoubaoProEp ?? "" : "")
                    : ((_appSettings != null) ? _appSettings.SmartAiDoubaoLiteEp ?? "" : "");
                TextBox tb = new TextBox
                {
                    Location = new Point(16, 52),
                    Width = 328,
                    Text = IsDoubaoEndpointModel(lastEp) ? lastEp : ""
                };
                Label tip = new Label
                {
                    Text = "火山方舟 ep- 开头",
                    AutoSize = true,
                    ForeColor = Color.Gray,
                    Location = new Point(16, 78)
                };

                Button btnOk = new Button
                {
                    Text = "确定",
                    DialogResult = DialogResult.OK,
                    Location = new Point(192, 96),
                    Size = new Size(70, 28)
                };
                Button btnCancel = new Button
                {
                    Text = "取消",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(274, 96),
                    Size = new Size(70, 28)
                };

                dlg.Controls.AddRange(new Control[] { lbl, tb, tip, btnOk, btnCancel });
                // Enter maps to OK and Esc maps to Cancel, and ShowDialog returns the DialogResult
                // set on whichever button closes it.
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return false;

                string m = (tb.Text ?? "").Trim();
                if (!IsDoubaoEndpointModel(m))
                {
                    MessageBox.Show(this, "接入点ID需以 ep- 开头。",
                        "豆包", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                SetActiveDoubaoEndpoint(m, isPro);
                return true;
            }
        }

        /// <summary>
        /// Does nothing when the section or combo is missing or already shows the resolved index,
        /// so no change event fires then. Otherwise _smartAiModelComboInternalChange is true while
        /// the assignment raises SelectedIndexChanged, and the finally block clears it even if the
        /// assignment throws.
        /// </summary>
        private void SyncSmartAiModelComboSelection(StatsSectionUi section)
        {
            if (section == null || section.SmartAiModelCombo == null) return;
            int idx = ResolveSmartAiModelComboIndex();
            if (section.SmartAiModelCombo.SelectedIndex == idx) return;
            _smartAiModelComboInternalChange = true;
            try
            {
                section.SmartAiModelCombo.SelectedIndex = idx;
            }
            finally
            {
                _smartAiModelComboInternalChange = false;
            }
        }
    }
}
