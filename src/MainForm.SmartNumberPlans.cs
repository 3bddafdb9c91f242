/*
 * Builds three hidden group boxes in the stats scroll area: a monitor panel that binds to, raises
 * and reads an external window; a capture panel of three ten-row grids; and a deduction panel with
 * scheme tabs, a switch-minutes box, a miss-count box and a separate plan A/B button pair. Each
 * panel is registered with the section through Track at its y offset. The stored rule plan is
 * clamped to the PlanA..PlanB range, and a hover preview in _smartNumberPlanHoverPreview (negative
 * when none) changes what is displayed without changing the stored choice. Plan B state is cached
 * per lottery code and advanced once per new latest draw, scoring the last issued codes against
 * the drawn balls and updating per-position miss streaks before saving.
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
        /// Creates the external-window monitor group and stores its label, buttons and checkbox on
        /// the section so later refreshes can reach them. The group starts hidden and is added to
        /// _statsScroll, then registered with section.Track at y.
        /// </summary>
        private void CreateSmartMonitorPanel(StatsSectionUi section, int y)
        {
            var group = new GroupBox
            {
                Text = "智能监控",
                Location = new Point(4, y),
                Size = new Size(StatsSmartAiKeyPanelWidth, StatsSmartMonitorPanelHeight),
                BackColor = Color.FromArgb(248, 252, 255),
                ForeColor = Color.FromArgb(20, 90, 150),
                Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold),
                Visible = false
            };
            section.SmartMonitorBoundLabel = new Label
            {
                Text = "绑定窗口：尚未绑定",
                AutoSize = false,
                Size = new Size(360, 22),
                Location = new Point(12, 22),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Font,
                ForeColor = Color.FromArgb(50, 60, 75)
            };
            section.SmartMonitorBindBtn = new Button
            {
                Text = "绑定窗口",
                Location = new Point(380, 18),
                Size = new Size(80, 26)
            };
            section.SmartMonitorBindBtn.Click += (s, ev) =>
            {
                // The panel is refreshed right after the pick call so the bound-window label and
                // status show whatever the pick left in place.
                StartExternalWindowPick(this);
                UpdateSmartMonitorPanel();
            };
            section.SmartMonitorFocusBtn = new Button
            {
                Text = "置顶窗口",
                Location = new Point(468, 18),
                Size = new Size(80, 26)
            };
            section.SmartMonitorFocusBtn.Click += (s, ev) =>
            {
                // The handle is resolved again before use so a window that has since closed leaves
                // a zero handle, which takes the message branch and skips BringWindowToFront.
                ResolveBoundExternalWindow();
                if (_boundExternalWindowHandle == IntPtr.Zero)
                {
                    MessageBox.Show(
                        this,
                        "未找到已绑定的窗口，请重新绑定。",
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                Win32Native.BringWindowToFront(_boundExternalWindowHandle);
            };
            section.SmartMonitorStatusLabel = new Label
            {
                Text = "监控：运行中",
                AutoSize = false,
                Size = new Size(420, 22),
                Location = new Point(12, 48),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font.FontFamily, 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 128, 88)
            };
            section.SmartMonitorEnabledBox = new CheckBox
            {
                Text = "启用监控",
                AutoSize = true,
                Checked = _appSettings == null || _appSettings.SmartMonitorEnabled,
                Location = new Point(468, 48),
                Font = Font
            };
            section.SmartMonitorEnabledBox.CheckedChanged += (s, ev) =>
            {
                // Settings are created on demand so the toggle can always be stored and saved,
                // even before any settings were loaded.
                if (_appSettings == null)
                    _appSettings = new AppSettings();
                _appSettings.SmartMonitorEnabled = section.SmartMonitorEnabledBox.Checked;
                SaveSettings();
                // The remembered sync key is reset to empty before the refresh, the same reset the
                // read button performs.
                _smartMonitorLastSyncKey = "";
                UpdateSmartMonitorPanel();
            };
            var btnRead = new Button
            {
                Text = "读取方案",
                Location = new Point(556, 18),
                Size = new Size(88, 26)
            };
            btnRead.Click += (s, ev) =>
            {
                _smartMonitorLastSyncKey = "";
                // The sync is forced, and the output query page is refreshed only when the sync
                // reports success.
                if (SyncSmartMonitorFromExternalWindow(force: true))
                    RefreshOutputQueryPageIfVisible();
            };
            group.Controls.Add(btnRead);
            group.Controls.Add(section.SmartMonitorBoundLabel);
            group.Controls.Add(section.SmartMonitorBindBtn);
            group.Controls.Add(section.SmartMonitorFocusBtn);
            group.Controls.Add(section.SmartMonitorStatusLabel);
            group.Controls.Add(section.SmartMonitorEnabledBox);
            section.SmartMonitorPanel = group;
            _statsScroll.Controls.Add(group);
            section.Track(group, y);
        }
        /// <summary>
        /// Creates the capture group of three side-by-side blocks, each with a read-only issue box
        /// showing "-" and a fixed ten-row grid. Index gi in SmartMonitorSchemeIssueBoxes and
        /// SmartMonitorSchemeGrids matches the block order from left to right, and both arrays
        /// always hold exactly three entries.
        /// </summary>
        private void CreateSmartMonitorSchemePanel(StatsSectionUi section, int y)
        {
            var group = new GroupBox
            {
                Text = "方案采集",
                Location = new Point(4, y),
                Size = new Size(StatsSmartAiKeyPanelWidth, StatsSmartMonitorSchemePanelHeight),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(20, 90, 150),
                Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold),
                Visible = false
            };
            section.SmartMonitorSchemeIssueBoxes = new TextBox[3];
            section.SmartMonitorSchemeGrids = new DataGridView[3];
            const int blockW = 210;
            const int blockGap = 8;
            const int gridH = 224;
            for (int gi = 0; gi < 3; gi++)
            {
                // Blocks are 218 pixels apart (210 wide plus an 8 gap), so their x values are 8,
                // 226 and 444. Each block is 26 + 224 + 4 = 254 high, leaving room for the issue
                // box above the grid.
                var block = new Panel
                {
                    Location = new Point(8 + gi * (blockW + blockGap), 20),
                    Size = new Size(blockW, 26 + gridH + 4),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White
                };
                var issueBox = new TextBox
                {
                    Location = new Point(6, 6),
                    Size = new Size(blockW - 12, 22),
                    ReadOnly = true,
                    Text = "-",
                    TextAlign = HorizontalAlignment.Center,
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = new Font(Font.FontFamily, 9f, FontStyle.Bold)
                };
                // A 22-pixel header plus ten 20-pixel rows takes 222 pixels, which fits the
                // 224-pixel grid height. That is why scroll bars can be turned off.
                var grid = new DataGridView
                {
                    Location = new Point(4, 32),
                    Size = new Size(blockW - 8, gridH),
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false,
                    AllowUserToResizeColumns = false,
                    RowHeadersVisible = false,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                    ColumnHeadersHeight = 22,
                    ScrollBars = ScrollBars.None,
                    BackgroundColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                    GridColor = Color.FromArgb(210, 210, 210),
                    EnableHeadersVisualStyles = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false,
                    Font = new Font(Font.FontFamily, 8.5f),
                    RowTemplate = { Height = 20 }
                };
                grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
                grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font.FontFamily, 8.5f);
                grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                grid.DefaultCellStyle.BackColor = Color.White;
                grid.DefaultCellStyle.ForeColor = Color.Black;
                grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(230, 240, 255);
                grid.DefaultCellStyle.SelectionForeColor = Color.Black;
                var posCol = new DataGridViewTextBoxColumn
                {
                    Name = "Position",
                    HeaderText = "位置",
                    ReadOnly = true,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    Width = 44
                };
                // The number column is 210 - 58 = 152 wide. Together with the 44-wide position
                // column it takes 196 pixels, inside the 202-pixel grid width.
                var numCol = new DataGridViewTextBoxColumn
                {
                    Name = "Number",
                    HeaderText = "号码",
                    ReadOnly = true,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    Width = blockW - 58
                };
                grid.Columns.Add(posCol);
                grid.Columns.Add(numCol);
                // Rows are created up front with position labels "1" to "10" and empty numbers.
                // Later writes can then address a fixed row per position instead of adding rows.
                for (int r = 1; r <= 10; r++)
                    grid.Rows.Add(r.ToString(), "");
                section.SmartMonitorSchemeIssueBoxes[gi] = issueBox;
                section.SmartMonitorSchemeGrids[gi] = grid;
                block.Controls.Add(issueBox);
                block.Controls.Add(grid);
                group.Controls.Add(block);
            }
            section.SmartMonitorSchemePanel = group;
            _statsScroll.Controls.Add(group);
            section.Track(group, y);
        }
        /// <summary>
        /// Creates the deduction-scheme group: hint text, a two-row tab strip of scheme buttons, a
        /// per-position scheme strip, the switch-minutes and miss-count boxes, and the
        /// current-scheme label. EnsureDynamicNumberSettings runs first, before any settings are
        /// read for the initial box values. The plan A/B panel is built as a separate control on
        /// _statsScroll at y + 28 and tracked on its own. The tab and plan button styles are synced
        /// once every control exists.
        /// </summary>
        private void CreateSmartNumberSchemePanel(StatsSectionUi section, int y)
        {
            EnsureDynamicNumberSettings();
            var group = new GroupBox
            {
                Text = "推演方案（与后台号码推演同名）",
                Location = new Point(4, y),
                Size = new Size(StatsSmartNumberPanelWidth, StatsSmartNumberPanelHeight),
                BackColor = Color.FromArgb(250, 252, 255),
                ForeColor = Color.FromArgb(20, 90, 150),
                Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold),
                Visible = false
            };
            var inner = new Panel
            {
                Location = new Point(8, 16),
                Size = new Size(StatsSmartNumberPanelWidth - 16, 188),
                BackColor = Color.FromArgb(250, 252, 255),
                BorderStyle = BorderStyle.None
            };
            var hintAuto = new Label
            {
                Text = "自动规则：选近1小时第3轮没中最少的方案；下方码来自服务端推演（顶部码N环绕中心截取，可取1～8）",
                AutoSize = false,
                Size = new Size(816, 16),
                Location = new Point(4, 4),
                ForeColor = Color.FromArgb(60, 70, 85),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular)
            };
            section.SmartNumberCurrentSchemeLabel = new Label
            {
                Text = "当前方案：",
                AutoSize = false,
                Size = new Size(200, 22),
                Location = new Point(616, 128),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(16, 110, 190),
                BackColor = Color.FromArgb(250, 252, 255),
                Font = new Font(Font.FontFamily, 9f, FontStyle.Bold)
            };
            section.SmartNumberPositionSchemeStrip = new FlowLayoutPanel
            {
                Location = new Point(0, 87),
                Size = new Size(StatsSmartNumberPanelWidth - 24, 24),
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                AutoScroll = false,
                AutoSize = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(250, 252, 255),
                BorderStyle = BorderStyle.None
            };
            // Both tab rows and the per-position strip share this width, which is 24 pixels
            // narrower than the group.
            int tabRowW = StatsSmartNumberPanelWidth - 24;
            var tabStrip = new Panel
            {
                Location = new Point(0, 22),
                Size = new Size(tabRowW, 62),
                BackColor = Color.FromArgb(250, 252, 255),
                BorderStyle = BorderStyle.None
            };
            var tabRow1 = new FlowLayoutPanel
            {
                Location = new Point(0, 0),
                Size = new Size(tabRowW, 30),
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                AutoScroll = false,
                AutoSize = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(250, 252, 255),
                BorderStyle = BorderStyle.None
            };
            var tabRow2 = new FlowLayoutPanel
            {
                Location = new Point(0, 32),
                Size = new Size(tabRowW, 30),
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                AutoScroll = false,
                AutoSize = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(250, 252, 255),
                BorderStyle = BorderStyle.None
            };
            // 底部预选控制（放在方案选项卡左下方）
            section.SmartNumberIssueLabel = new Label
            {
                Text = "切换",
                AutoSize = false,
                Size = new Size(32, 18),
                Location = new Point(0, 128),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(60, 70, 85),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular)
            };
            // The box starts with the normalized stored minutes, or the normalized value of 0 when
            // no settings are loaded.
            section.SmartNumberIssueBox = new TextBox
            {
                Location = new Point(32, 125),
                Size = new Size(36, 22),
                ReadOnly = false,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font(Font.FontFamily, 9f, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center,
                Text = NormalizeSmartNumberSwitchMinutes(_appSettings?.SmartNumberSwitchMinutes ?? 0)
                    .ToString()
            };
            // Every keystroke goes to the handler, which therefore sees partial or empty text
            // while the user is typing.
            section.SmartNumberIssueBox.TextChanged += (s, ev) => OnSmartNumberSwitchMinutesChanged(section);
            section.SmartNumberMinutesLabel = new Label
            {
                Text = "分钟",
                AutoSize = false,
                Size = new Size(28, 18),
                Location = new Point(72, 128),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(60, 70, 85),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular)
            };
            section.SmartNumberIssueHint = new Label
            {
                Text = "（0=每期自动重选，30=选中后30分钟内不换）",
                AutoSize = false,
                Size = new Size(506, 18),
                Location = new Point(102, 128),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(100, 110, 125),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular)
            };
            section.SmartNumberMissSwitchLabel = new Label
            {
                Text = "连续未中",
                AutoSize = false,
                Size = new Size(56, 18),
                Location = new Point(0, 154),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(60, 70, 85),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular)
            };
            section.SmartNumberMissSwitchBox = new TextBox
            {
                Location = new Point(58, 151),
                Size = new Size(36, 22),
                ReadOnly = false,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font(Font.FontFamily, 9f, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center,
                Text = NormalizeSmartNumberMissSwitchCount(_appSettings?.SmartNumberMissSwitchCount ?? 1)
                    .ToString()
            };
            section.SmartNumberMissSwitchBox.TextChanged += (s, ev) => OnSmartNumberMissSwitchCountChanged(section);
            section.SmartNumberMissSwitchSuffixLabel = new Label
            {
                Text = "次自动切换（方案B：连未每N次换方案；码数固定不增加；0=关闭）",
                AutoSize = false,
                Size = new Size(420, 18),
                Location = new Point(98, 154),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(100, 110, 125),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular)
            };
            section.SmartNumberSchemeTabStrip = tabStrip;
            section.SmartNumberSchemeTabHeaders = new Button[SmartNumberDeductionTabCount];
            for (int ti = 0; ti < SmartNumberDeductionTabCount; ti++)
            {
                // The loop variable is copied because a C# for variable is shared across
                // iterations. Without the copy, every click and hover lambda would see the final
                // value of ti.
                int tabIndex = ti;
                var tabBtn = new Button
                {
                    Text = GetSmartNumberDeductionTabLabel(ti),
                    Size = new Size(SmartNumberDeductionTabWidths[ti], 30),
                    Margin = new Padding(0),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Cursor = Cursors.Hand,
                    TabStop = false,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font(Font.FontFamily, 9f, FontStyle.Regular),
                    Tag = GetSmartNumberDeductionTabLabel(ti)
                };
                tabBtn.FlatAppearance.BorderSize = 1;
                tabBtn.Click += (s, ev) => SelectSmartNumberDeductionTab(section, tabIndex, userInitiated: true);
                // Hover colours are applied only to a tab that is not the selected one. MouseLeave
                // restores every tab by resyncing the styles from the current selection.
                tabBtn.MouseEnter += (s, ev) =>
                {
                    if (GetSmartNumberDeductionTabIndex() != tabIndex)
                    {
                        tabBtn.BackColor = StatsFunctionQueryTabHoverBackColor;
                        tabBtn.ForeColor = StatsFunctionQueryTabActiveBackColor;
                    }
                };
                tabBtn.MouseLeave += (s, ev) => SyncSmartNumberDeductionTabStyle(section);
                section.SmartNumberSchemeTabHeaders[ti] = tabBtn;
                // Tabs 0–9 fill the first 30-pixel row and any further tabs go to the second row
                // at y 32, inside the 62-pixel strip.
                if (ti < 10)
                    tabRow1.Controls.Add(tabBtn);
                else
                    tabRow2.Controls.Add(tabBtn);
            }
            tabStrip.Controls.Add(tabRow1);
            tabStrip.Controls.Add(tabRow2);
            inner.Controls.Add(hintAuto);
            inner.Controls.Add(tabStrip);
            inner.Controls.Add(section.SmartNumberPositionSchemeStrip);
            inner.Controls.Add(section.SmartNumberIssueLabel);
            inner.Controls.Add(section.SmartNumberIssueBox);
            inner.Controls.Add(section.SmartNumberMinutesLabel);
            inner.Controls.Add(section.SmartNumberIssueHint);
            inner.Controls.Add(section.SmartNumberMissSwitchLabel);
            inner.Controls.Add(section.SmartNumberMissSwitchBox);
            inner.Controls.Add(section.SmartNumberMissSwitchSuffixLabel);
            inner.Controls.Add(section.SmartNumberCurrentSchemeLabel);
            group.Controls.Add(inner);
            section.SmartNumberSchemePanel = group;
            _statsScroll.Controls.Add(group);
            section.Track(group, y);
            // This panel lives directly on _statsScroll rather than inside the group, so it is
            // positioned and tracked separately at y + 28.
            section.SmartNumberPlanPanel = new Panel
            {
                Location = new Point(GetSmartNumberPlanPanelX(), y + 28),
                Size = new Size(StatsSmartNumberPlanPanelWidth, 72),
                BackColor = Color.Transparent,
                Visible = false
            };
            section.SmartNumberPlanABtn = new Button
            {
                Text = "方案A",
                Location = new Point(0, 0),
                Size = new Size(62, 28),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                TabStop = false,
                Font = new Font(Font.FontFamily, 9f, FontStyle.Bold)
            };
            section.SmartNumberPlanABtn.FlatAppearance.BorderSize = 1;
            // Click stores plan A. Hovering only previews it, and leaving clears the preview.
            section.SmartNumberPlanABtn.Click += (s, ev) => SelectSmartNumberRulePlan(section, 0);
            section.SmartNumberPlanABtn.MouseEnter += (s, ev) => PreviewSmartNumberRulePlan(section, 0);
            section.SmartNumberPlanABtn.MouseLeave += (s, ev) => ClearSmartNumberRulePlanPreview(section);
            section.SmartNumberPlanBBtn = new Button
            {
                Text = "方案B",
                Location = new Point(0, 34),
                Size = new Size(62, 28),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                TabStop = false,
                Font = new Font(Font.FontFamily, 9f, FontStyle.Regular)
            };
            section.SmartNumberPlanBBtn.FlatAppearance.BorderSize = 1;
            section.SmartNumberPlanBBtn.Click += (s, ev) => SelectSmartNumberRulePlan(section, 1);
            section.SmartNumberPlanBBtn.MouseEnter += (s, ev) => PreviewSmartNumberRulePlan(section, 1);
            section.SmartNumberPlanBBtn.MouseLeave += (s, ev) => ClearSmartNumberRulePlanPreview(section);
            var tip = new ToolTip
            {
                AutoPopDelay = 8000,
                InitialDelay = 200,
                ReshowDelay = 100,
                ShowAlways = true
            };
            tip.SetToolTip(section.SmartNumberPlanABtn, "悬停只显示方案A规则\r\n下方10行保持当前选定结果\r\n必须点击后才会切换选定");
            tip.SetToolTip(
                section.SmartNumberPlanBBtn,
                "悬停只显示方案B规则\r\n下方10行保持当前选定结果\r\n连续未中N次后按位选优\r\n必须点击后才会切换选定");
            // The panel's own MouseLeave also clears the preview. The clear checks whether the
            // cursor is still inside the panel, so moving between the two buttons keeps the
            // preview.
            section.SmartNumberPlanPanel.MouseLeave += (s, ev) => ClearSmartNumberRulePlanPreview(section);
            section.SmartNumberPlanPanel.Controls.Add(section.SmartNumberPlanABtn);
            section.SmartNumberPlanPanel.Controls.Add(section.SmartNumberPlanBBtn);
            _statsScroll.Controls.Add(section.SmartNumberPlanPanel);
            section.Track(section.SmartNumberPlanPanel, y + 28);
            // Styles are synced only after all tabs and both plan buttons exist, so the initial
            // highlight matches the stored tab and plan.
            SyncSmartNumberDeductionTabStyle(section);
            SyncSmartNumberRulePlanButtons(section);
        }
        /// <summary>
        /// Clamps any value to the PlanA..PlanB range, so an out-of-range stored or hovered value
        /// maps to the nearer end.
        /// </summary>
        private static int NormalizeSmartNumberRulePlan(int plan)
        {
            if (plan < (int)SmartNumberRulePlanType.PlanA)
                return (int)SmartNumberRulePlanType.PlanA;
            if (plan > (int)SmartNumberRulePlanType.PlanB)
                return (int)SmartNumberRulePlanType.PlanB;
            return plan;
        }
        /// <summary>
        /// Returns the stored plan, or PlanA when no settings are loaded; the hover preview is
        /// ignored.
        /// </summary>
        private int GetSmartNumberRulePlan()
        {
            return NormalizeSmartNumberRulePlan(_appSettings?.SmartNumberRulePlan ?? (int)SmartNumberRulePlanType.PlanA);
        }
        /// <summary>
        /// A non-negative hover preview takes priority over the stored plan for display.
        /// </summary>
        private int GetDisplayedSmartNumberRulePlan()
        {
            if (_smartNumberPlanHoverPreview >= 0)
                return NormalizeSmartNumberRulePlan(_smartNumberPlanHoverPreview);
            return GetSmartNumberRulePlan();
        }
        /// <summary>
        /// Tests the stored plan, unlike IsDisplayingSmartNumberPlanA, which tests the displayed
        /// one.
        /// </summary>
        private bool IsSmartNumberPlanA()
        {
            return GetSmartNumberRulePlan() == (int)SmartNumberRulePlanType.PlanA;
        }
        private bool IsDisplayingSmartNumberPlanA()
        {
            return GetDisplayedSmartNumberRulePlan() == (int)SmartNumberRulePlanType.PlanA;
        }
        /// <summary>
        /// Repeated MouseEnter events for the same plan return early, so the buttons are resynced
        /// only when the preview actually changes.
        /// </summary>
        private void PreviewSmartNumberRulePlan(StatsSectionUi section, int plan)
        {
            plan = NormalizeSmartNumberRulePlan(plan);
            if (_smartNumberPlanHoverPreview == plan)
                return;
            _smartNumberPlanHoverPreview = plan;
            SyncSmartNumberRulePlanButtons(section);
        }
        /// <summary>
        /// The clear is queued with BeginInvoke so the cursor test runs after the current mouse
        /// event finishes. If the cursor is still within the plan panel, for example when it has
        /// moved from one button to the other, the preview is kept. Any exception from queuing is
        /// swallowed, which leaves the preview unchanged.
        /// </summary>
        private void ClearSmartNumberRulePlanPreview(StatsSectionUi section)
        {
            if (_smartNumberPlanHoverPreview < 0 || section == null)
                return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || section.SmartNumberPlanPanel == null)
                        return;
                    Point mouse = section.SmartNumberPlanPanel.PointToClient(Cursor.Position);
                    if (section.SmartNumberPlanPanel.ClientRectangle.Contains(mouse))
                        return;
                    // The preview is checked again because it may have been cleared or changed
                    // between queuing and running.
                    if (_smartNumberPlanHoverPreview < 0)
                        return;
                    _smartNumberPlanHoverPreview = -1;
                    SyncSmartNumberRulePlanButtons(section);
                }));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns null for a blank lottery code. Otherwise it returns the cached snapshot while
        /// the code matches case-insensitively. On a code change it loads from the store, or starts
        /// a new snapshot whose base scheme is the current tab.
        /// </summary>
        private SmartNumberPlanBSnapshot LoadSmartNumberPlanBState(string lotteryCode)
        {
            if (string.IsNullOrWhiteSpace(lotteryCode))
                return null;
            if (_smartNumberPlanBState == null
                || !string.Equals(_smartNumberPlanBLotteryCode, lotteryCode, StringComparison.OrdinalIgnoreCase))
            {
                _smartNumberPlanBState = _smartNumberPlanBStore.Load(lotteryCode) ?? new SmartNumberPlanBSnapshot
                {
                    LotteryCode = lotteryCode,
                    BaseSchemeIndex = GetSmartNumberDeductionTabIndex()
                };
                _smartNumberPlanBLotteryCode = lotteryCode;
            }
            // Each array is repaired to length 10 whenever it is missing or the wrong size,
            // because later code indexes position 1–10 as index position - 1.
            if (_smartNumberPlanBState.ActiveSchemeIndexes == null || _smartNumberPlanBState.ActiveSchemeIndexes.Length != 10)
                _smartNumberPlanBState.ActiveSchemeIndexes = SmartNumberPlanBSnapshot.CreateInactiveSchemes();
            if (_smartNumberPlanBState.LastCodes == null || _smartNumberPlanBState.LastCodes.Length != 10)
                _smartNumberPlanBState.LastCodes = new string[10];
            if (_smartNumberPlanBState.MissStreaks == null || _smartNumberPlanBState.MissStreaks.Length != 10)
                _smartNumberPlanBState.MissStreaks = SmartNumberPlanBSnapshot.CreateMissStreaks();
            return _smartNumberPlanBState;
        }
        /// <summary>
        /// Advances plan B state at most once per latest draw number. It returns the state
        /// unchanged when there are no records, when the latest draw is empty, or when
        /// PredictionDraw already equals it. It returns null when the lottery code is blank.
        /// </summary>
        private SmartNumberPlanBSnapshot EnsureSmartNumberPlanBState(List<DrawRecord> records, string lotteryCode)
        {
            if (LoadSmartNumberPlanBState(lotteryCode) == null)
                return null;
            if (records == null || records.Count == 0)
                return _smartNumberPlanBState;
            string latestDraw = GetLatestDrawNumber(records) ?? "";
            if (string.IsNullOrEmpty(latestDraw)
                || string.Equals(_smartNumberPlanBState.PredictionDraw ?? "", latestDraw, StringComparison.Ordinal))
                return _smartNumberPlanBState;
            // Scoring needs an earlier prediction draw. On the first run it is skipped, and only
            // the latest draw is recorded.
            if (!string.IsNullOrEmpty(_smartNumberPlanBState.PredictionDraw))
            {
                // The record one before the matching prediction draw in the list is scored. For
                // example, a match at index 3 scores index 2; a match at index 0, or no match,
                // scores index 0.
                int resultIndex = 0;
                for (int i = 0; i < records.Count; i++)
                {
                    if (!string.Equals(records[i]?.DrawNumber ?? "", _smartNumberPlanBState.PredictionDraw, StringComparison.Ordinal))
                        continue;
                    if (i > 0)
                        resultIndex = i - 1;
                    break;
                }
                for (int position = 1; position <= 10; position++)
                {
                    // Positions with no codes issued for the previous draw, or with no valid ball,
                    // keep their streak and scheme unchanged.
                    string codes = _smartNumberPlanBState.LastCodes[position - 1] ?? "";
                    if (string.IsNullOrEmpty(codes))
                        continue;
                    int ball = GetBallAtPosition(records, resultIndex, position, lotteryCode);
                    if (ball <= 0)
                        continue;
                    bool hit = StatsAnalysis.IsBallInEightCodeString(ball, codes, lotteryCode);
                    int activeScheme = _smartNumberPlanBState.ActiveSchemeIndexes[position - 1];
                    int switchCount = GetSmartNumberMissSwitchCount();
                    if (hit)
                    {
                        // A hit marks the position inactive with -1 and resets its miss streak to
                        // 0.
                        _smartNumberPlanBState.ActiveSchemeIndexes[position - 1] = -1;
                        _smartNumberPlanBState.MissStreaks[position - 1] = 0;
                    }
                    else
                    {
                        // The streak is capped at 99. With a count of 3, misses 3, 6 and 9 trigger
                        // a switch, and a count of 0 never switches. Because 99 is a multiple of
                        // 3, each further miss at the cap triggers again.
                        int streak = Math.Min(99, _smartNumberPlanBState.MissStreaks[position - 1] + 1);
                        _smartNumberPlanBState.MissStreaks[position - 1] = streak;
                        if (switchCount > 0 && streak % switchCount == 0)
                        {
                            // The new pick starts from the position's active scheme, or from the
                            // currently selected tab when the position is inactive.
                            int baseScheme = activeScheme >= 0 ? activeScheme : GetSmartNumberDeductionTabIndex();
                            _smartNumberPlanBState.ActiveSchemeIndexes[position - 1] =
                                PickBestSmartNumberPlanBScheme(records, position, lotteryCode, baseScheme);
                        }
                    }
                }
            }
            // The latest draw becomes the next prediction draw, and the codes are cleared.
            // Positions left without new codes are then skipped at the next scoring. The state is
            // saved after every advance.
            _smartNumberPlanBState.PredictionDraw = latestDraw;
            _smartNumberPlanBState.LastCodes = new string[10];
            SaveSmartNumberPlanBState();
            return _smartNumberPlanBState;
        }
    }
}
