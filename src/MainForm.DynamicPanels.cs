/*
 * Builds three hidden GroupBoxes for the statistics scroll area: the dynamic rule panel, the
 * decision review panel and the bet record panel. It also gates the bet records behind the admin
 * password and opens the website analysis page. Each Create method stores its controls on the
 * given StatsSectionUi, adds the box to _statsScroll and hands it to section.Track with the same
 * y. Selecting a review row refreshes the bet records, and the review panel holds the button that
 * shows or hides them. RefreshDynamicReviewPanel fills the review list from the decision history,
 * but only for _positionSection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lays out four areas left to right inside one box of StatsDynamicRulePanelWidth: the
        /// scheme pool dock (x 10–232), the map and option dock (x 240–502), a button and period
        /// column at x 510, and the feedback log at x 614–860. Each CheckBox and NumericUpDown gets
        /// its starting value from _appSettings before its handler is attached, so building the
        /// panel raises no change events.
        /// </summary>
        private void CreateDynamicRulePanel(StatsSectionUi section, int y)
        {
            // Runs before any _appSettings value is read below and before
            // BuildDynamicSchemePoolLabelText is called, so both see whatever this call prepares.
            EnsureDynamicNumberSettings();
            // Created with Visible = false; nothing in this method shows it, so another part of
            // the form must reveal it.
            var gb = new GroupBox
            {
                Text = "规则控制区", Location = new Point(4, y),
                Size = new Size(StatsDynamicRulePanelWidth, StatsDynamicRulePanelHeight),
                BackColor = Color.FromArgb(250, 252, 255), ForeColor = Color.FromArgb(20, 90, 150),
                Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold), Visible = false,
            };
            var schemeDock = new Panel
            {
                Location = new Point(10, 22), Size = new Size(222, 188),
                BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            };
            schemeDock.Controls.Add(new Label
            {
                Text = "八方案池（均8码）", AutoSize = false, Size = new Size(206, 18),
                Location = new Point(8, 6), TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 90, 150),
            });
            // Kept on the section rather than in a local so its text can be rebuilt later from
            // BuildDynamicSchemePoolLabelText. The 158 px height fills the dock below the 18 px
            // title.
            section.DynamicSchemePoolLabel = new Label
            {
                Text = BuildDynamicSchemePoolLabelText(), AutoSize = false,
                Size = new Size(206, 158), Location = new Point(8, 24),
                ForeColor = Color.FromArgb(50, 60, 75),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
            };
            schemeDock.Controls.Add(section.DynamicSchemePoolLabel);
            var schemeMapDock = new Panel
            {
                Location = new Point(240, 22),
                Size = new Size(262, 188),
                BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            };
            // The map text is fixed here at creation; the label is stored on the section so it can
            // be rewritten once schemes are evaluated.
            section.DynamicSchemeMapLabel = new Label
            {
                Text = "初始←前4后3\r\n未中1←前3后4\r\n未中2←前2后5\r\n等待开奖评选",
                AutoSize = false, Size = new Size(250, 118), Location = new Point(6, 4),
                ForeColor = Color.FromArgb(20, 90, 150),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
            };
            // Checked is assigned inside the initializer, before the CheckedChanged subscription
            // on the next line, so loading the saved value does not call
            // OnDynamicAiControlAllChanged.
            section.DynamicAiControlAllBox = new CheckBox
            {
                Text = "AI每期微调8码", AutoSize = true, Checked = _appSettings.DynamicAiControlAll,
                Location = new Point(6, 126),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
                ForeColor = Color.FromArgb(20, 90, 150),
            };
            section.DynamicAiControlAllBox.CheckedChanged += (s, e) => OnDynamicAiControlAllChanged(section);
            // Starts 126 px right of the AI box on the same row; the three boxes on this row sit
            // at x 6, 132 and 262.
            section.DynamicArenaEnabledBox = new CheckBox
            {
                Text = "方案竞技场(9种)", AutoSize = true, Checked = _appSettings.DynamicArenaEnabled,
                Location = new Point(132, 126),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
                ForeColor = Color.FromArgb(16, 100, 70),
            };
            section.DynamicArenaEnabledBox.CheckedChanged += (s, e) => OnDynamicArenaEnabledChanged(section);
            section.DynamicListSchemeStickBox = new CheckBox
            {
                Text = "列表粘住(40期)", AutoSize = true, Checked = _appSettings.DynamicListSchemeStickEnabled,
                Location = new Point(262, 126),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
                ForeColor = Color.FromArgb(16, 100, 70),
            };
            section.DynamicListSchemeStickBox.CheckedChanged += (s, e) => OnDynamicListSchemeStickChanged(section);
            // This box and the three after it all call OnDynamicContinueOptionChanged, so that
            // handler must read every one of them rather than rely on which box raised the event.
            section.DynamicContinueOnMissBox = new CheckBox
            {
                Text = "不中后递进", AutoSize = true, Checked = _appSettings.DynamicContinueOnMiss,
                Location = new Point(6, 152),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
                ForeColor = Color.FromArgb(40, 50, 65),
            };
            section.DynamicContinueOnMissBox.CheckedChanged += (s, e) => OnDynamicContinueOptionChanged(section);
            section.DynamicContinueOnHitBox = new CheckBox
            {
                Text = "中后回归初始", AutoSize = true, Checked = _appSettings.DynamicContinueOnHit,
                Location = new Point(108, 152),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
                ForeColor = Color.FromArgb(40, 50, 65),
            };
            section.DynamicContinueOnHitBox.CheckedChanged += (s, e) => OnDynamicContinueOptionChanged(section);
            // Sits at y 168, only 16 px below the row at 152, which keeps all three option rows
            // inside the 188 px dock.
            section.DynamicResetOnTopTierMissBox = new CheckBox
            {
                Text = "顶档未中绕回初始", AutoSize = true,
                Checked = _appSettings.DynamicResetOnTopTierMiss,
                Location = new Point(6, 168),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
                ForeColor = Color.FromArgb(40, 50, 65),
            };
            section.DynamicResetOnTopTierMissBox.CheckedChanged +=
                (s, e) => OnDynamicContinueOptionChanged(section);
            section.DynamicTierBoostBox = new CheckBox
            {
                Text = "第2轮加强选码", AutoSize = true, Checked = _appSettings.DynamicTierBoost,
                Location = new Point(140, 168),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
                ForeColor = Color.FromArgb(16, 100, 70),
            };
            section.DynamicTierBoostBox.CheckedChanged += (s, e) => OnDynamicContinueOptionChanged(section);
            // Each control created above joins schemeMapDock only here, so the whole dock is
            // filled in one place after every handler is wired.
            schemeMapDock.Controls.Add(section.DynamicSchemeMapLabel);
            schemeMapDock.Controls.Add(section.DynamicAiControlAllBox);
            schemeMapDock.Controls.Add(section.DynamicArenaEnabledBox);
            schemeMapDock.Controls.Add(section.DynamicListSchemeStickBox);
            schemeMapDock.Controls.Add(section.DynamicContinueOnMissBox);
            schemeMapDock.Controls.Add(section.DynamicContinueOnHitBox);
            schemeMapDock.Controls.Add(section.DynamicResetOnTopTierMissBox);
            schemeMapDock.Controls.Add(section.DynamicTierBoostBox);
            // The click passes false, false to StartDynamicAiSchemeRank. The Create method itself
            // never starts a ranking.
            section.DynamicAiRankBtn = new Button
            {
                Text = "AI微调8码", Size = new Size(96, 26), Location = new Point(510, 22),
                Font = Font, ForeColor = Color.FromArgb(20, 90, 150),
            };
            section.DynamicAiRankBtn.Click += (s, e) => StartDynamicAiSchemeRank(false, false);
            // Starts with fixed text and colours; it is stored on the section so status updates
            // can replace both.
            section.DynamicStatusLabel = new Label
            {
                Text = "推演完成", AutoSize = false, Size = new Size(96, 28),
                Location = new Point(510, 52),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 128, 88), BackColor = Color.FromArgb(232, 248, 238),
                BorderStyle = BorderStyle.FixedSingle,
            };
            section.DynamicEvalPeriodCaptionLabel = new Label
            {
                Text = "评选期N", AutoSize = false, Size = new Size(58, 22),
                Location = new Point(510, 88), TextAlign = ContentAlignment.MiddleLeft,
                Font = Font, ForeColor = Color.FromArgb(20, 90, 150),
            };
            // Inside the initializer Minimum and Maximum are set before Value, and Value is
            // clamped into that range first. NumericUpDown throws ArgumentOutOfRangeException for
            // an out-of-range Value, so a saved setting that is too high or too low would
            // otherwise break panel creation. For example, a saved value above
            // DynamicSchemeEvalPeriodsMax opens at the maximum.
            section.DynamicEvalPeriodBox = new NumericUpDown
            {
                Minimum = AppSettings.DynamicSchemeEvalPeriodsMin, Maximum = AppSettings.DynamicSchemeEvalPeriodsMax,
                Value = Math.Max(AppSettings.DynamicSchemeEvalPeriodsMin, Math.Min(AppSettings.DynamicSchemeEvalPeriodsMax, _appSettings.DynamicSchemeEvalPeriods)),
                Location = new Point(567, 86), Size = new Size(44, 22),
                Font = Font, BorderStyle = BorderStyle.FixedSingle,
            };
            // Subscribed after Value is set, so the clamped start value does not reach
            // OnDynamicEvalPeriodChanged. The clamp alone does not write the adjusted value back
            // to _appSettings.
            section.DynamicEvalPeriodBox.ValueChanged += (s, e) => OnDynamicEvalPeriodChanged(section);
            section.DynamicRunPeriodCaptionLabel = new Label
            {
                Text = "跑N期", AutoSize = false, Size = new Size(58, 22),
                Location = new Point(510, 114), TextAlign = ContentAlignment.MiddleLeft,
                Font = Font, ForeColor = Color.FromArgb(20, 90, 150),
            };
            // Same clamp and ordering as the evaluation period box, using the run-period bounds.
            section.DynamicRunPeriodBox = new NumericUpDown
            {
                Minimum = AppSettings.DynamicSchemeRunPeriodsMin, Maximum = AppSettings.DynamicSchemeRunPeriodsMax,
                Value = Math.Max(AppSettings.DynamicSchemeRunPeriodsMin, Math.Min(AppSettings.DynamicSchemeRunPeriodsMax, _appSettings.DynamicSchemeRunPeriods)),
                Location = new Point(567, 112), Size = new Size(44, 22),
                Font = Font, BorderStyle = BorderStyle.FixedSingle,
            };
            section.DynamicRunPeriodBox.ValueChanged += (s, e) => OnDynamicRunPeriodChanged(section);
            var feedbackTitle = new Label
            {
                Text = "反馈与动态日志", AutoSize = false, Size = new Size(248, 18),
                Location = new Point(614, 22), TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 90, 150),
            };
            // Read-only and multiline with a vertical scrollbar, so log text can grow past the 158
            // px height.
            section.DynamicAiFeedbackBox = new TextBox
            {
                Location = new Point(614, 42), Size = new Size(246, 158), Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                ForeColor = Color.FromArgb(40, 50, 65), Font = Font, Text = "等待开奖与AI评选...",
            };
            gb.Controls.Add(schemeDock);
            gb.Controls.Add(schemeMapDock);
            gb.Controls.Add(section.DynamicAiRankBtn);
            gb.Controls.Add(section.DynamicStatusLabel);
            gb.Controls.Add(section.DynamicEvalPeriodCaptionLabel);
            gb.Controls.Add(section.DynamicEvalPeriodBox);
            gb.Controls.Add(section.DynamicRunPeriodCaptionLabel);
            gb.Controls.Add(section.DynamicRunPeriodBox);
            gb.Controls.Add(feedbackTitle);
            gb.Controls.Add(section.DynamicAiFeedbackBox);
            // The box is stored on the section before Track, so later code can reach it through
            // section.DynamicRulePanel.
            section.DynamicRulePanel = gb;
            _statsScroll.Controls.Add(gb);
            section.Track(gb, y);
        }

        /// <summary>
        /// Builds a fixed 868 px wide box. It has a one-line summary, an eight-column list with a
        /// side column of three buttons, and a detail label under the list. The list is filled by
        /// RefreshDynamicReviewPanel, not here.
        /// </summary>
        private void CreateDynamicReviewPanel(StatsSectionUi section, int y)
        {
            const int panelW = 868;
            var gb = new GroupBox
            {
                Text = "决策复盘（近7天）", Location = new Point(4, y),
                Size = new Size(panelW, StatsDynamicReviewPanelHeight),
                BackColor = Color.FromArgb(248, 250, 252), ForeColor = Color.FromArgb(20, 90, 150),
                Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold), Visible = false,
            };
            section.DynamicReviewSummaryLabel = new Label
            {
                Text = "读取 decision_history.jsonl …", AutoSize = false, Size = new Size(848, 18),
                Location = new Point(10, 20),
                ForeColor = Color.FromArgb(50, 60, 75),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
            };
            // MultiSelect is false, so the selection handler below only ever deals with one row or
            // none.
            section.DynamicReviewListView = new ListView
            {
                Location = new Point(10, 40), Size = new Size(748, 100),
                View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize),
                BorderStyle = BorderStyle.FixedSingle, MultiSelect = false,
            };
            // The column order must match the order of SubItems added in
            // RefreshDynamicReviewPanel: draw number, hits, cycle, mapping, arena, sticky, AI,
            // tier changes. The widths add up to 740 px, which fits the 748 px list.
            section.DynamicReviewListView.Columns.Add("期号", 76);
            section.DynamicReviewListView.Columns.Add("命中", 44);
            section.DynamicReviewListView.Columns.Add("轮次", 48);
            section.DynamicReviewListView.Columns.Add("映射", 108);
            section.DynamicReviewListView.Columns.Add("竞技场", 64);
            section.DynamicReviewListView.Columns.Add("粘住", 72);
            section.DynamicReviewListView.Columns.Add("AI", 28);
            section.DynamicReviewListView.Columns.Add("档位变化", 300);
            // A selection change updates the detail label and also reloads the bet record panel,
            // so the bet records follow the chosen review row.
            section.DynamicReviewListView.SelectedIndexChanged += (s, e) =>
            {
                UpdateDynamicReviewDetailLabel(section);
                RefreshBetRecordPanel();
            };
            section.DynamicReviewRefreshBtn = new Button
            {
                Text = "刷新", Size = new Size(72, 26), Location = new Point(768, 40), Font = Font,
            };
            section.DynamicReviewRefreshBtn.Click += (s, e) => RefreshDynamicReviewPanel();
            section.DynamicReviewWebBtn = new Button
            {
                Text = "网页分析", Size = new Size(72, 26), Location = new Point(768, 72), Font = Font,
                ForeColor = Color.FromArgb(20, 90, 150),
            };
            section.DynamicReviewWebBtn.Click += (s, e) => OpenDynamicAnalysisHtml();
            // The bet record show/hide button is placed on this review panel, not on the bet
            // record panel. UpdateBetRecordToggleBtn makes it visible only while this panel is
            // visible.
            section.BetRecordToggleBtn = new Button
            {
                Text = "显示", Size = new Size(72, 26),
                Location = new Point(768, 104), Font = Font,
                ForeColor = Color.FromArgb(120, 80, 20),
            };
            section.BetRecordToggleBtn.Click += (s, e) => ToggleBetRecordVisibility(section);
            section.DynamicReviewDetailLabel = new Label
            {
                Text = "选中一行可查看映射与档位详情", AutoSize = false,
                Size = new Size(848, 32),
                Location = new Point(10, 144),
                ForeColor = Color.FromArgb(80, 90, 105),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
            };
            gb.Controls.Add(section.DynamicReviewSummaryLabel);
            gb.Controls.Add(section.DynamicReviewListView);
            gb.Controls.Add(section.DynamicReviewRefreshBtn);
            gb.Controls.Add(section.DynamicReviewWebBtn);
            gb.Controls.Add(section.BetRecordToggleBtn);
            gb.Controls.Add(section.DynamicReviewDetailLabel);
            section.DynamicReviewPanel = gb;
            _statsScroll.Controls.Add(gb);
            section.Track(gb, y);
        }

        /// <summary>
        /// Builds the bet record box at its expanded height with a summary, a nine-column list and
        /// Refresh and Export CSV buttons. It then applies the expanded state so all four children
        /// start visible.
        /// </summary>
        private void CreateBetRecordPanel(StatsSectionUi section, int y)
        {
            const int panelW = 868;
            var gb = new GroupBox
            {
                Text = "下注记录（期号·名次·8码·判中·轮次）",
                Location = new Point(4, y),
                Size = new Size(panelW, StatsBetRecordPanelExpandedHeight),
                BackColor = Color.FromArgb(252, 250, 245), ForeColor = Color.FromArgb(120, 80, 20),
                Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold), Visible = false,
            };
            section.BetRecordSummaryLabel = new Label
            {
                Text = "每期开奖后自动写入 bet_records_*.jsonl", AutoSize = false, Size = new Size(848, 18),
                Location = new Point(10, 20), ForeColor = Color.FromArgb(70, 60, 50),
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize, FontStyle.Regular),
            };
            section.BetRecordListView = new ListView
            {
                Location = new Point(10, 40), Size = new Size(748, 202),
                View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = new Font(Font.FontFamily, StatsBetRecordListFontSize),
                BorderStyle = BorderStyle.FixedSingle, MultiSelect = false,
            };
            // An ImageList with a 1×18 image size is a common WinForms way to force Details-view
            // rows to at least 18 px high while the image slot stays only 1 px wide.
            section.BetRecordListView.SmallImageList = new ImageList
            {
                ImageSize = new Size(1, 18),
            };
            // The nine columns add up to 524 px, which leaves room inside the 748 px list.
            section.BetRecordListView.Columns.Add("期号", 76);
            section.BetRecordListView.Columns.Add("名次", 36);
            section.BetRecordListView.Columns.Add("号码", 96);
            section.BetRecordListView.Columns.Add("中心", 40);
            section.BetRecordListView.Columns.Add("开出", 40);
            section.BetRecordListView.Columns.Add("中否", 44);
            section.BetRecordListView.Columns.Add("轮次", 52);
            section.BetRecordListView.Columns.Add("次轮", 52);
            section.BetRecordListView.Columns.Add("窗口", 88);
            section.BetRecordRefreshBtn = new Button
            {
                Text = "刷新", Location = new Point(768, 40), Size = new Size(72, 26),
                Font = Font,
            };
            section.BetRecordRefreshBtn.Click += (s, e) => RefreshBetRecordPanel();
            section.BetRecordExportBtn = new Button
            {
                Text = "导出CSV", Location = new Point(768, 72), Size = new Size(72, 26), Font = Font,
            };
            section.BetRecordExportBtn.Click += (s, e) => ExportBetRecordsCsv();
            gb.Controls.Add(section.BetRecordSummaryLabel);
            gb.Controls.Add(section.BetRecordListView);
            gb.Controls.Add(section.BetRecordRefreshBtn);
            gb.Controls.Add(section.BetRecordExportBtn);
            section.BetRecordPanel = gb;
            _statsScroll.Controls.Add(gb);
            section.Track(gb, y);
            // Runs after the box and its children exist; the method returns early when
            // BetRecordPanel is still null.
            ApplyBetRecordPanelExpandedState(section);
        }

        /// <summary>
        /// A null section falls through to the expanded height. Only a real section with
        /// BetRecordExpanded false gets the 40 px collapsed height.
        /// </summary>
        private static int GetBetRecordPanelHeight(StatsSectionUi section)
        {
            if (section != null && !section.BetRecordExpanded)
            {
                return 40;
            }

            return StatsBetRecordPanelExpandedHeight;
        }

        /// <summary>
        /// Sets the expanded height and shows each child that exists. BetRecordExpanded is not read
        /// here, so the result is the same whatever that flag holds.
        /// </summary>
        private static void ApplyBetRecordPanelExpandedState(StatsSectionUi section)
        {
            if (section?.BetRecordPanel == null)
            {
                return;
            }

            section.BetRecordPanel.Height = StatsBetRecordPanelExpandedHeight;
            if (section.BetRecordSummaryLabel != null)
            {
                section.BetRecordSummaryLabel.Visible = true;
            }

            if (section.BetRecordListView != null)
            {
                section.BetRecordListView.Visible = true;
            }

            if (section.BetRecordRefreshBtn != null)
            {
                section.BetRecordRefreshBtn.Visible = true;
            }

            if (section.BetRecordExportBtn != null)
            {
                section.BetRecordExportBtn.Visible = true;
            }
        }

        /// <summary>
        /// Both the flag and the unlock must be true to show the hide text. After a relock, the
        /// button reads show again even if BetRecordShown was left true.
        /// </summary>
        private void UpdateBetRecordToggleBtn(StatsSectionUi section)
        {
            if (section?.BetRecordToggleBtn == null)
            {
                return;
            }

            var shown = section.BetRecordShown && _betRecordUnlocked;
            section.BetRecordToggleBtn.Text = shown ? "隐藏" : "显示";
            // The button lives on the review panel, so it is hidden whenever that panel is missing
            // or not visible.
            section.BetRecordToggleBtn.Visible = section.DynamicReviewPanel != null
                && section.DynamicReviewPanel.Visible;
        }

        /// <summary>
        /// When records are shown and unlocked, one click hides them and clears _betRecordUnlocked,
        /// so the next show asks for the password again. Otherwise it prompts. On success it marks
        /// the records shown and expanded and reloads them; after a failed or cancelled prompt the
        /// flags stay as they were.
        /// </summary>
        private void ToggleBetRecordVisibility(StatsSectionUi section)
        {
            if (section == null)
            {
                return;
            }

            if (section.BetRecordShown && _betRecordUnlocked)
            {
                section.BetRecordShown = false;
                _betRecordUnlocked = false;
            }
            else if (TryUnlockBetRecord())
            {
                section.BetRecordShown = true;
                section.BetRecordExpanded = true;
                RefreshBetRecordPanel();
            }

            // These three calls run on every path, including a failed unlock, so the button text,
            // the linked header and the scroll height are always recomputed from the current
            // flags.
            UpdateBetRecordToggleBtn(section);
            SyncLinkedQuerySplitHeader(section);
            RecalcStatsScrollHeight(section);
        }

        /// <summary>
        /// Returns true only after the entered text, trimmed, matches the trimmed AdminPassword
        /// exactly under ordinal comparison. Case and full-width or half-width characters count as
        /// different. A null or blank setting ends with an information box and no prompt.
        /// </summary>
        private bool TryUnlockBetRecord()
        {
            var expected = (_appSettings?.AdminPassword ?? "").Trim();
            if (string.IsNullOrEmpty(expected))
            {
                MessageBox.Show(this, "请先在「设置」中配置管理密码，再显示下注记录。", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // The using block disposes the dialog and its child controls on every return path,
            // including the early returns inside it.
            using (var dlg = new Form
            {
                Text = "管理密码", FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = false, ClientSize = new Size(320, 120), Font = Font,
            })
            {
                var lbl = new Label { Text = "请输入管理密码：", AutoSize = true, Location = new Point(16, 16) };
                var txt = new TextBox { Location = new Point(16, 42), Width = 280, UseSystemPasswordChar = true };
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(144, 76), Size = new Size(70, 28) };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(226, 76), Size = new Size(70, 28) };
                dlg.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
                // AcceptButton and CancelButton let Enter confirm and Esc cancel. The buttons'
                // DialogResult values close the dialog without click handlers.
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }

                // A wrong password only shows a warning and returns false. _betRecordUnlocked is
                // left unchanged, and the dialog is not shown again.
                if (!string.Equals((txt.Text ?? "").Trim(), expected, StringComparison.Ordinal))
                {
                    MessageBox.Show(this, "管理密码错误。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // This flag is shared with UpdateBetRecordToggleBtn and ToggleBetRecordVisibility. It
            // stays set until a hide click clears it.
            _betRecordUnlocked = true;
            return true;
        }

        /// <summary>
        /// Opens the analysis page of the configured website in the default shell handler. Any
        /// exception from settings access, base derivation or Process.Start is caught and shown as
        /// a warning instead of being raised.
        /// </summary>
        private void OpenPersonalBackend()
        {
            try
            {
                // Trailing slashes are removed so that adding "/analysis" leaves exactly one
                // slash. A base ending in "//" still becomes base plus "/analysis".
                var web = (_appSettings?.WebsiteBaseUrl ?? "").Trim().TrimEnd('/');
                if (string.IsNullOrEmpty(web))
                {
                    // Used only when WebsiteBaseUrl is blank after trimming. The value derived
                    // from ServerUrl is checked for emptiness again just below.
                    web = SiteConfigHelper.DeriveWebsiteBaseFromServerUrl(_appSettings?.ServerUrl ?? "");
                }

                if (string.IsNullOrEmpty(web))
                {
                    MessageBox.Show(this, "未配置网站地址，请在设置中填写网站服务地址。", "个人数据后台",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // UseShellExecute = true is needed so a URL string is opened by the system's
                // registered handler rather than treated as an executable path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = web + "/analysis", UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开个人数据后台:\n" + ex.Message, "个人数据后台",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Works only on _positionSection. It returns without changes when that section has no
        /// review panel, the panel is hidden, or no decision history is loaded. Refreshing a hidden
        /// panel therefore does nothing until it is shown and refreshed again.
        /// </summary>
        private void RefreshDynamicReviewPanel()
        {
            var sec = _positionSection;
            if (sec?.DynamicReviewPanel == null || !sec.DynamicReviewPanel.Visible || _dynamicDecisionHistory == null)
            {
                return;
            }

            var profile = CurrentProfile();
            var lotteryCode = profile?.LotteryCode ?? "";
            // A missing profile gives an empty lottery code and a null name. The call passes 120
            // and DataLogRetention.RetentionDays, matching the seven-day title only when that
            // setting is seven.
            var records = _dynamicDecisionHistory.LoadRecent(lotteryCode, profile?.Name, 120, DataLogRetention.RetentionDays);
            if (sec.DynamicReviewSummaryLabel != null)
            {
                sec.DynamicReviewSummaryLabel.Text = BuildDynamicReviewSummaryText(records);
            }

            if (sec.DynamicReviewListView != null)
            {
                // BeginUpdate pauses repainting while the list is rebuilt. EndUpdate sits in
                // finally so drawing resumes even if a formatting helper throws partway through.
                sec.DynamicReviewListView.BeginUpdate();
                try
                {
                    sec.DynamicReviewListView.Items.Clear();
                    // Walks the records backwards, so the last record returned appears as the
                    // first row. Null entries are skipped, so the row count can be lower than
                    // records.Count.
                    for (var i = records.Count - 1; i >= 0; i--)
                    {
                        var record = records[i];
                        if (record == null)
                        {
                            continue;
                        }

                        var item = new ListViewItem(record.DrawNumber ?? "");
                        // The denominator is raised to at least 1, so a record with TrackCount 0
                        // and HitCount 3 shows "3/1" instead of "3/0".
                        item.SubItems.Add($"{record.HitCount}/{Math.Max(1, record.TrackCount)}");
                        string cycleText;
                        string stickyName;
                        FormatDynamicReviewStickyColumns(record, out cycleText, out stickyName);
                        item.SubItems.Add(cycleText);
                        item.SubItems.Add(FormatDynamicReviewSchemeOrder(record.SchemeOrder));
                        item.SubItems.Add(string.IsNullOrWhiteSpace(record.ArenaGlobal) ? "-" : record.ArenaGlobal);
                        item.SubItems.Add(stickyName);
                        item.SubItems.Add(record.AiEnabled ? "开" : "关");
                        var tierChanges = record.TierChanges ?? "";
                        // Text over 48 characters is cut to its first 48 plus an ellipsis; a
                        // 60-character change list shows 48 characters and "…". A null or empty
                        // value shows "-".
                        item.SubItems.Add(tierChanges.Length > 48
                            ? tierChanges.Substring(0, 48) + "…"
                            : (string.IsNullOrEmpty(tierChanges) ? "-" : tierChanges));
                        // The record is kept on the item so UpdateDynamicReviewDetailLabel can
                        // read the selected row's full data, including the untruncated tier
                        // changes.
                        item.Tag = record;
                        // HitCount of 8 or more is drawn green and 5 or less amber. Counts of 6
                        // and 7 keep the list's default colour.
                        if (record.HitCount >= 8)
                        {
                            item.ForeColor = Color.FromArgb(16, 128, 88);
                        }
                        else if (record.HitCount <= 5)
                        {
                            item.ForeColor = Color.FromArgb(180, 83, 9);
                        }

                        sec.DynamicReviewListView.Items.Add(item);
                    }
                }
                finally
                {
                    sec.DynamicReviewListView.EndUpdate();
                }
            }

            // Called after the rebuild because Items.Clear removes any earlier selection. The
            // detail label then has to match the new, unselected list.
            UpdateDynamicReviewDetailLabel(sec);
        }
    }
}
