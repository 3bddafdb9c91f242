/*
 * Builds the position section's split area and the function-query tab headers of the main form,
 * and starts another copy of the client. AddStatsSectionPositionSplit stacks several panels at one
 * anchor Y, then adds a header, the second grid and a query-condition box, and returns the next
 * free Y. Which tabs show comes from AppSettings.FunctionQueryTabVisible, which is repaired to
 * StatsFunctionQueryTabCount entries before it is read. When the client B rules or the
 * dynamic-capture-only mode apply, the tab strip is hidden and one AI smart button takes its
 * place, both on the combo panel and on the top toolbar. LaunchAnotherClientInstance removes
 * leftover files, writes the duo_kai.cmd launcher if needed, picks an executable and starts it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lays out the split part of a position section starting at y and returns the Y below it
        /// plus 8. The key panel, AI data panel and the six Create* panels all get the same y, so
        /// they share one area. y only advances after the header strip and the grid. Example: with
        /// y = 100 and a grid of height H, the result is 100 + StatsHeaderHeight + StatsHeaderGap +
        /// H + 8.
        /// </summary>
        private int AddStatsSectionPositionSplit(int y, StatsSectionUi section)
        {
            // A null section makes a new Position-mode section and registers it in _statsSections,
            // so a caller may pass null on the first build.
            if (section == null)
            {
                section = new StatsSectionUi { Mode = StatsRowMode.Position };
                _statsSections.Add(section);
            }
            // The same anchor is later passed to section.Track for every control placed at this y.
            section.SplitAnchorY = y;

            // The key panel starts hidden; the label, box, tag, status label, buttons and combos
            // below are all children of it, at coordinates relative to the panel.
            section.SmartAiKeyPanel = new Panel { Location = new Point(4, y), Size = new Size(StatsSmartAiKeyPanelWidth, StatsSmartAiKeyPanelHeight), BackColor = Color.White, Visible = false };
            Label lblKey = new Label { Text = "API密钥", AutoSize = true, Location = new Point(0, 5), Font = this.Font };
            section.SmartAiKeyCaptionLabel = lblKey;
            section.SmartAiKeyBox = new TextBox { Location = new Point(52, 2), Width = StatsSmartAiKeyBoxWidth, Font = this.Font, BorderStyle = BorderStyle.FixedSingle };
            // Any edit stores the text of the shared _positionSection box in settings, not the
            // text of this section's box. It also clears _smartAiKeyVerified, so the key has to be
            // validated again.
            section.SmartAiKeyBox.TextChanged += delegate
            {
                if (_appSettings != null)
                {
                    StatsSectionUi first = _positionSection;
                    if (first?.SmartAiKeyBox != null)
                    {
                        _appSettings.SmartAiApiKey = first.SmartAiKeyBox.Text ?? "";
                    }
                }
                _smartAiKeyVerified = false;
            };
            // SuppressKeyPress keeps Enter from reaching the box as a key press. A blank key after
            // trimming is ignored. The last argument is true only when the current function query
            // index counts as AI-like.
            section.SmartAiKeyBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    string typed = (section.SmartAiKeyBox.Text ?? "").Trim();
                    if (typed.Length > 0)
                    {
                        BeginSmartAiApiKeyValidation(section, typed, IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex()));
                    }
                }
            };
            // On leaving the box, a key that is not yet verified and not blank is validated.
            // Unlike the Enter path, the last argument is always false here.
            section.SmartAiKeyBox.Leave += delegate
            {
                if (!_smartAiKeyVerified)
                {
                    string typed = (section.SmartAiKeyBox.Text ?? "").Trim();
                    if (typed.Length > 0)
                    {
                        BeginSmartAiApiKeyValidation(section, typed, false);
                    }
                }
            };
            section.SmartAiKeyStatusLabel = new Label
            {
                Text = "", AutoSize = false, Size = new Size(StatsSmartAiKeyStatusWidth, 18),
                Location = new Point(StatsSmartAiKeyStatusX, 5), TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(80, 85, 95), Font = this.Font, Visible = false
            };
            // The tag panel sits at (52,2), the same spot as the key box. A click on either the
            // panel or its docked label opens the key editor for this section.
            section.SmartAiKeyTagPanel = new Panel
            {
                Location = new Point(52, 2),
                Size = new Size(StatsSmartAiKeyTagWidth, 22),
                BackColor = Color.FromArgb(232, 242, 255),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                Cursor = Cursors.Hand
            };
            section.SmartAiKeyTagLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 4, 0),
                ForeColor = Color.FromArgb(0, 70, 160),
                Font = this.Font,
                AutoEllipsis = true
            };
            section.SmartAiKeyTagPanel.Controls.Add(section.SmartAiKeyTagLabel);
            section.SmartAiKeyTagPanel.Click += delegate { ShowSmartAiKeyEditor(section); };
            section.SmartAiKeyTagLabel.Click += delegate { ShowSmartAiKeyEditor(section); };
            section.SmartAiPasteBtn = new Button
            {
                Text = "粘贴",
                Size = new Size(StatsSmartAiPasteBtnWidth, 22),
                Location = new Point(StatsSmartAiPasteBtnX, 2),
                Font = this.Font,
                Visible = true
            };
            // Once a key is verified, or its tag is showing, the paste button opens the editor
            // instead of pasting.
            section.SmartAiPasteBtn.Click += delegate
            {
                if (_smartAiKeyVerified || (section.SmartAiKeyTagPanel != null && section.SmartAiKeyTagPanel.Visible))
                {
                    ShowSmartAiKeyEditor(section);
                    return;
                }
                PasteSmartAiApiKey(section);
            };
            section.SmartAiModelCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(StatsSmartAiModelComboX, 2),
                Size = new Size(StatsSmartAiModelComboWidth, 22),
                Font = this.Font,
                Visible = false,
                DropDownWidth = 210
            };
            // The model entries are added before the selection sync at the end of the key panel
            // setup, so the sync has items to select.
            section.SmartAiModelCombo.Items.AddRange(new object[] { "DeepSeek Flash", "DeepSeek Pro", "DeepSeek Chat", "DeepSeek Reasoner", "豆包 Lite", "豆包 Pro", "GLM-4-Flash", "Qwen2.5-7B" });
            section.SmartAiModelCombo.SelectedIndexChanged += delegate { OnSmartAiModelComboChanged(section); };
            section.SmartAiStartBtn = new Button { Text = "启动", Size = new Size(StatsSmartAiStartBtnWidth, 22), Location = new Point(StatsSmartAiStartBtnX, 2), Font = this.Font, Visible = false };
            section.SmartAiStartBtn.Click += delegate { StartSmartAiPredict(); };
            section.SmartAiStopBtn = new Button { Text = "停止", Size = new Size(StatsSmartAiStopBtnWidth, 22), Location = new Point(StatsSmartAiStopBtnX, 2), Font = this.Font, Visible = false };
            section.SmartAiStopBtn.Click += delegate { StopSmartAiPredict(); };
            section.SmartAiQueryModeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(StatsSmartAiQueryModeComboX, 2),
                Size = new Size(StatsSmartAiQueryModeComboWidth, 22),
                Font = this.Font,
                Visible = false,
                DropDownWidth = 88
            };
            // The query-mode combo has exactly two entries; its selection is synced after they are
            // added, just like the model combo.
            section.SmartAiQueryModeCombo.Items.AddRange(new object[] { "AI位置", "AI号码" });
            section.SmartAiQueryModeCombo.SelectedIndexChanged += delegate { OnSmartAiQueryModeComboChanged(section); };
            section.SmartAiKeyPanel.Controls.Add(lblKey);
            section.SmartAiKeyPanel.Controls.Add(section.SmartAiKeyBox);
            section.SmartAiKeyPanel.Controls.Add(section.SmartAiKeyTagPanel);
            section.SmartAiKeyPanel.Controls.Add(section.SmartAiKeyStatusLabel);
            section.SmartAiKeyPanel.Controls.Add(section.SmartAiPasteBtn);
            section.SmartAiKeyPanel.Controls.Add(section.SmartAiModelCombo);
            section.SmartAiKeyPanel.Controls.Add(section.SmartAiStartBtn);
            section.SmartAiKeyPanel.Controls.Add(section.SmartAiStopBtn);
            section.SmartAiKeyPanel.Controls.Add(section.SmartAiQueryModeCombo);
            // The syncs run only after every child has been created and added, because the
            // handlers above may touch any of them.
            SyncSmartAiModelComboSelection(section);
            SyncSmartAiQueryModeComboSelection(section);
            // The key panel goes straight into _statsScroll, together with every other panel of
            // this section.
            _statsScroll.Controls.Add(section.SmartAiKeyPanel);
            section.Track(section.SmartAiKeyPanel, y);

            // The AI data panel has a fixed size of 900x520 and starts hidden. Its list uses a
            // 9-point copy of the form font and has four fixed-width columns.
            section.AiDataPanel = new Panel { Location = new Point(4, y), Size = new Size(900, 520), BackColor = Color.White, Visible = false, BorderStyle = BorderStyle.FixedSingle };
            section.AiDataSummaryLabel = new Label { Location = new Point(8, 8), Size = new Size(880, 44), Font = this.Font, ForeColor = Color.FromArgb(0, 70, 160), Text = "AI数据" };
            section.AiDataListView = new ListView { Location = new Point(8, 56), Size = new Size(880, 452), View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = new Font(this.Font.FontFamily, 9f), BorderStyle = BorderStyle.FixedSingle };
            section.AiDataListView.Columns.Add("#", 50);
            section.AiDataListView.Columns.Add("期号", 120);
            section.AiDataListView.Columns.Add("时间", 120);
            section.AiDataListView.Columns.Add("开奖号码", 560);
            section.AiDataPanel.Controls.Add(section.AiDataSummaryLabel);
            section.AiDataPanel.Controls.Add(section.AiDataListView);
            _statsScroll.Controls.Add(section.AiDataPanel);
            section.Track(section.AiDataPanel, y);

            // These panels receive the unchanged y and so overlap the key panel and the AI data
            // panel at the anchor.
            CreateSmartMonitorPanel(section, y);
            CreateSmartMonitorSchemePanel(section, y);
            CreateSmartNumberSchemePanel(section, y);
            CreateDynamicRulePanel(section, y);
            CreateDynamicReviewPanel(section, y);
            CreateBetRecordPanel(section, y);
            // The coloured header starts hidden and is tracked at the anchor y.
            section.SplitGridHeaderPanel = CreateStatsColoredHeaderPanel(y);
            section.SplitGridHeaderPanel.Visible = false;
            section.Track(section.SplitGridHeaderPanel, y);
            _statsScroll.Controls.Add(section.SplitGridHeaderPanel);
            // The first step down: the header height plus its gap.
            y += StatsHeaderHeight + StatsHeaderGap;

            // splitContentTop is the top of the grid, which both the group box and the row layout
            // use as their reference.
            int splitContentTop = y;
            // The grid gets StatsFunctionQueryMainRowCount rows, and y then moves past its height.
            section.SecondGrid = CreateStatsGrid(StatsRowMode.Position, y, StatsFunctionQueryMainRowCount);
            _statsScroll.Controls.Add(section.SecondGrid);
            y += section.SecondGrid.Height;
            // The group box starts one caption height above the grid top so its inner area lines
            // up with the grid rows. Its height is the grid height plus the caption height and a
            // bottom pad.
            section.FunctionQueryControlsGroupBox = new GroupBox
            {
                Text = "查询条件",
                Location = new Point(StatsQueryConditionsLeft, splitContentTop - StatsFunctionQueryGroupCaptionHeight),
                Size = new Size(StatsQueryConditionsWidth, section.SecondGrid.Height + StatsFunctionQueryGroupCaptionHeight + StatsFunctionQueryGroupPadBottom),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(0, 70, 160),
                Font = this.Font
            };
            _statsScroll.Controls.Add(section.FunctionQueryControlsGroupBox);
            section.Track(section.FunctionQueryControlsGroupBox, splitContentTop);
            // Each Function-mode row is built with a layout Y of splitContentTop + 1 +
            // r*StatsRowHeight. Its control panel is then moved into the group box at 21 +
            // r*StatsRowHeight; for example, r = 2 gives 21 + 2*StatsRowHeight. The two trailing
            // arguments are r+1 and r.
            for (int r = 0; r < StatsFunctionQueryMainRowCount; r++)
            {
                int rowLayoutY = splitContentTop + 1 + r * StatsRowHeight;
                StatsRowUi row = CreateStatsRowControls(section, StatsRowMode.Function, rowLayoutY, 40, r + 1, r);
                // Every row is bound to this section's second grid and added to section.Rows in
                // row order.
                row.Grid = section.SecondGrid;
                row.ControlPanel.Location = new Point(0, 21 + r * StatsRowHeight);
                row.ControlPanel.BackColor = Color.White;
                row.ControlPanel.ForeColor = Color.FromArgb(30, 40, 55);
                section.Rows.Add(row);
                section.FunctionQueryControlsGroupBox.Controls.Add(row.ControlPanel);
            }
            return y + 8;
        }

        /// <summary>
        /// Creates the tab fonts once and reuses them afterwards. The normal font is one point
        /// smaller than the form font with the same style, and the selected font is a bold copy of
        /// it; a 9-point form font gives 8-point and 8-point bold.
        /// </summary>
        private void EnsureStatsFunctionQueryTabFonts()
        {
            if (_statsFunctionQueryTabFont == null)
            {
                Font baseFont = this.Font;
                _statsFunctionQueryTabFont = new Font(baseFont.FontFamily, baseFont.Size - 1f, baseFont.Style);
                _statsFunctionQueryTabFontSelected = new Font(_statsFunctionQueryTabFont, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Sets the flat style and the fixed colour sets. The fonts must already exist, so callers
        /// run EnsureStatsFunctionQueryTabFonts first.
        /// </summary>
        private void ApplyFunctionQueryTabHeaderStyle(Button button, bool selected)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.UseVisualStyleBackColor = false;
            button.Font = selected ? _statsFunctionQueryTabFontSelected : _statsFunctionQueryTabFont;
            if (selected)
            {
                button.BackColor = StatsFunctionQueryTabActiveBackColor;
                button.ForeColor = StatsFunctionQueryTabActiveForeColor;
                button.FlatAppearance.BorderColor = StatsFunctionQueryTabActiveBorderColor;
            }
            else
            {
                button.BackColor = StatsFunctionQueryTabInactiveBackColor;
                button.ForeColor = StatsFunctionQueryTabInactiveForeColor;
                button.FlatAppearance.BorderColor = StatsFunctionQueryTabInactiveBorderColor;
            }
        }

        /// <summary>
        /// Highlights the header whose position matches the combo's SelectedIndex. Headers that are
        /// hidden or that are not Buttons are skipped.
        /// </summary>
        private void SyncFunctionQueryTabHeaderStyle(StatsSectionUi section)
        {
            if (section?.FunctionQueryTabHeaders == null || section.FunctionQueryCombo == null)
            {
                return;
            }
            EnsureStatsFunctionQueryTabFonts();
            int activeIndex = section.FunctionQueryCombo.SelectedIndex;
            for (int i = 0; i < section.FunctionQueryTabHeaders.Length; i++)
            {
                Button btn = section.FunctionQueryTabHeaders[i] as Button;
                if (btn == null || !btn.Visible)
                {
                    continue;
                }
                ApplyFunctionQueryTabHeaderStyle(btn, i == activeIndex);
            }
            // In client B or capture-only mode, the AI smart buttons are styled as well.
            if (UseClientBSchemeRules() || IsDynamicCaptureOnlyUi())
            {
                SyncClientBTabHeaderStyle(section);
            }
        }

        /// <summary>
        /// Creates AppSettings when it is missing. It replaces the visibility array with the
        /// defaults when the array is null or has a length other than StatsFunctionQueryTabCount,
        /// which discards any stored choices.
        /// </summary>
        private void EnsureFunctionQueryTabVisibleSettings()
        {
            if (_appSettings == null)
            {
                _appSettings = new AppSettings();
            }
            if (_appSettings.FunctionQueryTabVisible == null || _appSettings.FunctionQueryTabVisible.Length != StatsFunctionQueryTabCount)
            {
                _appSettings.FunctionQueryTabVisible = AppSettings.CreateDefaultFunctionQueryTabVisible();
            }
        }

        /// <summary>
        /// In capture-only mode the stored array is ignored and the allow-list decides. Otherwise
        /// an index outside 0..StatsFunctionQueryTabCount-1, such as the -1 of an empty combo,
        /// counts as hidden.
        /// </summary>
        private bool IsFunctionQueryTabVisible(int index)
        {
            if (IsDynamicCaptureOnlyUi())
            {
                return IsDynamicCaptureOnlyAllowedFunctionTab(index);
            }
            EnsureFunctionQueryTabVisibleSettings();
            if (index < 0 || index >= StatsFunctionQueryTabCount)
            {
                return false;
            }
            return _appSettings.FunctionQueryTabVisible[index];
        }

        /// <summary>
        /// Returns 0 even when no tab is visible.
        /// </summary>
        private int GetFirstVisibleFunctionQueryTabIndex()
        {
            for (int i = 0; i < StatsFunctionQueryTabCount; i++)
            {
                if (IsFunctionQueryTabVisible(i))
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Places the visible headers left to right and sizes the strip, save panel and combo panel
        /// to match. Example: if only tabs 0 and 2 are visible, with widths 70 and 90, they sit at
        /// x 0 and 70, the strip is 160 wide, and the save panel starts at 160 +
        /// StatsFunctionQueryHeaderGap.
        /// </summary>
        private void ApplyFunctionQueryTabVisibility(StatsSectionUi section)
        {
            if (section?.FunctionQueryTabHeaders == null)
            {
                return;
            }
            EnsureFunctionQueryTabVisibleSettings();

            // The client B layout handles its own headers, so the normal layout below is skipped.
            if (UseClientBSchemeRules() || IsDynamicCaptureOnlyUi())
            {
                ApplyClientBFunctionTabVisibility(section);
                return;
            }

            int x = 0;
            for (int i = 0; i < StatsFunctionQueryTabCount; i++)
            {
                Control header = section.FunctionQueryTabHeaders[i];
                if (header == null)
                {
                    continue;
                }
                bool show = IsFunctionQueryTabVisible(i);
                header.Visible = show;
                if (!show)
                {
                    continue;
                }
                // The text is reset on each pass, so visible headers always show
                // GetFunctionQueryTabDisplayName.
                header.Text = GetFunctionQueryTabDisplayName(i);
                header.Location = new Point(x, 0);
                header.Size = new Size(StatsFunctionQueryTabWidths[i], StatsFunctionQueryComboHeight);
                x += StatsFunctionQueryTabWidths[i];
            }
            if (section.FunctionQueryTabStrip != null)
            {
                section.FunctionQueryTabStrip.Size = new Size(x, StatsFunctionQueryComboHeight);
            }
            if (section.FunctionQuerySavePanel != null)
            {
                section.FunctionQuerySavePanel.Location = new Point(x + StatsFunctionQueryHeaderGap, 0);
            }
            if (section.FunctionQueryComboPanel != null)
            {
                section.FunctionQueryComboPanel.Size = new Size(x + StatsFunctionQueryHeaderGap + StatsFunctionQuerySaveWidth, StatsFunctionQueryComboHeight);
            }
            // When the selected tab has just been hidden, the selection moves to the first visible
            // tab, and the method returns without running the style sync below.
            if (section.FunctionQueryCombo != null && !IsFunctionQueryTabVisible(section.FunctionQueryCombo.SelectedIndex))
            {
                int fallback = GetFirstVisibleFunctionQueryTabIndex();
                if (fallback >= 0)
                {
                    ApplyFunctionQueryTabIndex(section, fallback);
                    return;
                }
            }
            SyncFunctionQueryTabHeaderStyle(section);
        }

        /// <summary>
        /// 客户B布局：<b>已移除横排功能页签条</b>——不再维护「动态/智能/复式」等下拉型功能页标题按钮。
        /// 仅使用工具栏上的 <see cref="_clientBTopAiSmartBtn"/>（智能）/<see cref="_clientBTopAiDeduceBtn"/>（推演），
        /// 对应 <see cref="SelectFunctionQueryTab(StatsSectionUi,int)"/> 的 index <c>15</c>（智能监测AI）与 <c>9</c>（动态规则）。
        /// </summary>
        private void ApplyClientBFunctionTabVisibility(StatsSectionUi section)
        {
            // Without a combo panel there is nowhere to host the AI button, so nothing changes.
            if (section?.FunctionQueryComboPanel == null)
            {
                return;
            }
            EnsureFunctionQueryTabVisibleSettings();
            for (int i = 0; i < StatsFunctionQueryTabCount; i++)
            {
                // Rewrites the stored visibility array in _appSettings so that only
                // DynamicCaptureOnlyFunctionTabIndex is true, and hides every existing header.
                _appSettings.FunctionQueryTabVisible[i] = i == DynamicCaptureOnlyFunctionTabIndex;
                if (section.FunctionQueryTabHeaders != null && i < section.FunctionQueryTabHeaders.Length && section.FunctionQueryTabHeaders[i] != null)
                {
                    section.FunctionQueryTabHeaders[i].Visible = false;
                }
            }
            if (section.FunctionQueryTabStrip != null)
            {
                section.FunctionQueryTabStrip.Visible = false;
                section.FunctionQueryTabStrip.Size = new Size(0, StatsFunctionQueryComboHeight);
                // The strip is hidden, shrunk to zero width and moved far off-screen.
                section.FunctionQueryTabStrip.Location = new Point(-4000, -4000);
            }
            EnsureClientBTabButtons(section);
            Panel host = section.FunctionQueryComboPanel;
            // Only the AI smart button is shown, at the left edge and 86 pixels wide; the deduce
            // button is hidden and disabled.
            if (_clientBAiSmartTabBtn != null)
            {
                _clientBAiSmartTabBtn.Visible = true;
                _clientBAiSmartTabBtn.Enabled = true;
                _clientBAiSmartTabBtn.Text = "AI智能";
                _clientBAiSmartTabBtn.Location = new Point(0, 0);
                _clientBAiSmartTabBtn.Size = new Size(86, StatsFunctionQueryComboHeight);
                _clientBAiSmartTabBtn.BringToFront();
            }
            if (_clientBAiDeduceTabBtn != null)
            {
                _clientBAiDeduceTabBtn.Visible = false;
                _clientBAiDeduceTabBtn.Enabled = false;
            }
            // smartTabWidth must match the 86-pixel button width set above, because the save panel
            // and host width are computed from it.
            int smartTabWidth = 86;
            if (section.FunctionQuerySavePanel != null)
            {
                section.FunctionQuerySavePanel.Location = new Point(smartTabWidth + StatsFunctionQueryHeaderGap, 0);
                section.FunctionQuerySavePanel.Visible = true;
                section.FunctionQuerySavePanel.BringToFront();
            }
            host.Size = new Size(smartTabWidth + StatsFunctionQueryHeaderGap + StatsFunctionQuerySaveWidth, StatsFunctionQueryComboHeight);
            host.Visible = true;
            host.BringToFront();
            // Forces the combo onto SmartNumberQueryComboIndex unless it already holds a
            // smart-number index.
            if (section.FunctionQueryCombo != null && !IsSmartNumberQueryComboIndex(section.FunctionQueryCombo.SelectedIndex))
            {
                ApplyFunctionQueryTabIndex(section, SmartNumberQueryComboIndex);
            }
            // Styling runs after the index change, then the z-order is raised, and finally the
            // toolbar buttons are created and styled.
            SyncClientBTabHeaderStyle(section);
            BringFunctionQueryTabsToFront(section);
            EnsureClientBTopToolbarPageButtons();
            SyncClientBTopToolbarPageStyle();
        }

        /// <summary>客户B：工具栏「AI智能 / AI推演」入口（不占下一档版面，仅顶栏一行）。</summary>
        private void EnsureClientBTopToolbarPageButtons()
        {
            // Runs only when the toolbar exists and client B or capture-only mode applies.
            if (_topToolbarPanel == null || (!UseClientBSchemeRules() && !IsDynamicCaptureOnlyUi()))
            {
                return;
            }
            EnsureStatsFunctionQueryTabFonts();
            // Each button is created and added once. Its click handler reads _positionSection at
            // click time and does nothing when that is null.
            if (_clientBTopAiSmartBtn == null)
            {
                _clientBTopAiSmartBtn = new Button
                {
                    Text = "AI智能",
                    Location = new Point(668, 6),
                    Size = new Size(72, 26),
                    Cursor = Cursors.Hand,
                    TabStop = false,
                    FlatStyle = FlatStyle.Flat,
                    Font = _statsFunctionQueryTabFont ?? this.Font
                };
                _clientBTopAiSmartBtn.FlatAppearance.BorderSize = 1;
                _clientBTopAiSmartBtn.Click += delegate
                {
                    if (_positionSection != null)
                    {
                        SelectFunctionQueryTab(_positionSection, SmartNumberQueryComboIndex);
                    }
                };
                _topToolbarPanel.Controls.Add(_clientBTopAiSmartBtn);
            }
            if (_clientBTopAiDeduceBtn == null)
            {
                _clientBTopAiDeduceBtn = new Button
                {
                    Text = "AI推演",
                    Location = new Point(742, 6),
                    Size = new Size(72, 26),
                    Cursor = Cursors.Hand,
                    TabStop = false,
                    FlatStyle = FlatStyle.Flat,
                    Font = _statsFunctionQueryTabFont ?? this.Font
                };
                _clientBTopAiDeduceBtn.FlatAppearance.BorderSize = 1;
                _clientBTopAiDeduceBtn.Click += delegate
                {
                    if (_positionSection != null)
                    {
                        SelectFunctionQueryTab(_positionSection, 9);
                    }
                };
                _topToolbarPanel.Controls.Add(_clientBTopAiDeduceBtn);
            }
            // Every call shows the smart button, hides the deduce button, and puts the smart
            // button back at (668,6). _rulesBtn moves to 746, which is 6 pixels past the smart
            // button's right edge at 668 + 72 = 740.
            _clientBTopAiSmartBtn.Visible = true;
            _clientBTopAiDeduceBtn.Visible = false;
            _clientBTopAiSmartBtn.Location = new Point(668, 6);
            if (_rulesBtn != null)
            {
                _rulesBtn.Location = new Point(746, 6);
            }
            _clientBTopAiSmartBtn.BringToFront();
        }

        private void SyncClientBTopToolbarPageStyle()
        {
            if (_clientBTopAiSmartBtn == null)
            {
                return;
            }
            // When there is no position section or combo, the index defaults to
            // SmartNumberQueryComboIndex, so the button is drawn as selected.
            int idx = _positionSection?.FunctionQueryCombo?.SelectedIndex ?? SmartNumberQueryComboIndex;
            ApplyFunctionQueryTabHeaderStyle(_clientBTopAiSmartBtn, idx == SmartNumberQueryComboIndex);
        }

        /// <summary>客户B：AI智能 / AI推演 直接作为功能查询区首个横向页头（挂在 FunctionQueryComboPanel 上，不参与隐藏页签逻辑）。</summary>
        private void EnsureClientBTabButtons(StatsSectionUi section)
        {
            // One pair of buttons is shared by the whole form. The click handlers are bound on the
            // first call, to the section passed then; later calls only move the buttons under the
            // current host.
            Panel host = section?.FunctionQueryComboPanel;
            if (host == null)
            {
                return;
            }
            StatsSectionUi target = section;
            EnsureStatsFunctionQueryTabFonts();
            if (_clientBAiSmartTabBtn == null)
            {
                _clientBAiSmartTabBtn = new Button
                {
                    Text = "AI智能", TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand,
                    TabStop = false, FlatStyle = FlatStyle.Flat, Font = _statsFunctionQueryTabFont ?? this.Font
                };
                _clientBAiSmartTabBtn.FlatAppearance.BorderSize = 1;
                _clientBAiSmartTabBtn.Click += delegate { SelectFunctionQueryTab(target ?? _positionSection, SmartNumberQueryComboIndex); };
            }
            if (_clientBAiDeduceTabBtn == null)
            {
                _clientBAiDeduceTabBtn = new Button
                {
                    Text = "AI推演", TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand,
                    TabStop = false, FlatStyle = FlatStyle.Flat, Font = _statsFunctionQueryTabFont ?? this.Font
                };
                _clientBAiDeduceTabBtn.FlatAppearance.BorderSize = 1;
                _clientBAiDeduceTabBtn.Click += delegate { SelectFunctionQueryTab(target ?? _positionSection, 9); };
            }
            // A button is moved only when its parent is a different panel, so repeated calls do
            // not add it twice.
            if (!ReferenceEquals(_clientBAiSmartTabBtn.Parent, host))
            {
                _clientBAiSmartTabBtn.Parent?.Controls.Remove(_clientBAiSmartTabBtn);
                host.Controls.Add(_clientBAiSmartTabBtn);
            }
            if (!ReferenceEquals(_clientBAiDeduceTabBtn.Parent, host))
            {
                _clientBAiDeduceTabBtn.Parent?.Controls.Remove(_clientBAiDeduceTabBtn);
                host.Controls.Add(_clientBAiDeduceTabBtn);
            }
        }

        /// <summary>
        /// The smart button shows as selected when the section's combo index equals
        /// SmartNumberQueryComboIndex, or when there is no combo; the toolbar button is synced
        /// afterwards.
        /// </summary>
        private void SyncClientBTabHeaderStyle(StatsSectionUi section)
        {
            if (_clientBAiSmartTabBtn == null)
            {
                return;
            }
            int idx = section?.FunctionQueryCombo?.SelectedIndex ?? SmartNumberQueryComboIndex;
            ApplyFunctionQueryTabHeaderStyle(_clientBAiSmartTabBtn, idx == SmartNumberQueryComboIndex);
            SyncClientBTopToolbarPageStyle();
        }

        /// <summary>
        /// Only sections with tab headers are laid out. ApplyDynamicCaptureOnlyUi then runs once,
        /// after all sections are done.
        /// </summary>
        private void ApplyFunctionQueryTabVisibilityAll()
        {
            foreach (StatsSectionUi section in _statsSections)
            {
                if (section?.FunctionQueryTabHeaders != null)
                {
                    ApplyFunctionQueryTabVisibility(section);
                }
            }
            ApplyDynamicCaptureOnlyUi();
        }

        /// <summary>
        /// UiDynamicCaptureOnly 为 true，或第 15 页已启用且其余不允许的功能页均为 false 时，
        /// 都按客户B布局运行。
        /// </summary>
        private bool IsDynamicCaptureOnlyUi()
        {
            // Returns false while settings are null, without creating them. The
            // UiDynamicCaptureOnly flag wins outright. Otherwise the tab at
            // DynamicCaptureOnlyFunctionTabIndex must be visible, and no tab outside the
            // allow-list may be visible.
            if (_appSettings == null)
            {
                return false;
            }

            if (_appSettings.UiDynamicCaptureOnly)
            {
                return true;
            }

            EnsureFunctionQueryTabVisibleSettings();
            if (!_appSettings.FunctionQueryTabVisible[DynamicCaptureOnlyFunctionTabIndex])
            {
                return false;
            }

            for (int i = 0; i < StatsFunctionQueryTabCount; i++)
            {
                if (!IsDynamicCaptureOnlyAllowedFunctionTab(i) && _appSettings.FunctionQueryTabVisible[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 启动另一个客户端（优先同目录 hmjc.exe）。
        /// </summary>
        private void LaunchAnotherClientInstance(IWin32Window owner = null)
        {
            // Any exception during the launch is reported in a warning box, owned by the given
            // window or by this form.
            try
            {
                // Trailing separators are trimmed from _rootDir. If the result is blank or does
                // not exist, the application base directory is used.
                string workDir = (_rootDir ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrWhiteSpace(workDir) || !Directory.Exists(workDir))
                {
                    workDir = (AppDomain.CurrentDomain.BaseDirectory ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }

                // Leftovers are removed and the launcher is written before the executable is
                // chosen.
                TryCleanupJunkClientExecutables(workDir);
                EnsureDuoKaiLauncher(workDir);

                // hmjc.exe in the work folder is used when IsStableClientExecutable accepts it;
                // otherwise the resolver's order applies.
                string exe = Path.Combine(workDir, "hmjc.exe");
                if (!IsStableClientExecutable(exe))
                {
                    exe = ResolveMultiOpenExecutable(workDir);
                }

                if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                {
                    MessageBox.Show(owner ?? this,
                        "找不到 hmjc.exe，无法多开。请确认解压目录完整。",
                        this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The work folder follows the chosen executable, since the resolver may return the
                // running exe from another folder.
                workDir = Path.GetDirectoryName(exe) ?? workDir;
                string duoKaiCmd = Path.Combine(workDir, "duo_kai.cmd");
                string shortWorkDir = Win32Native.GetShortPath(workDir);
                // duo_kai.cmd is used only when it exists and the chosen exe is named hmjc.exe; it
                // runs through cmd /c with no window. Any other exe is started directly.
                if (File.Exists(duoKaiCmd) && string.Equals(Path.GetFileName(exe), "hmjc.exe", StringComparison.OrdinalIgnoreCase))
                {
                    string shortCmd = Win32Native.GetShortPath(duoKaiCmd);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c \"" + shortCmd + "\"",
                        WorkingDirectory = shortWorkDir,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                else
                {
                    string shortExe = Win32Native.GetShortPath(exe);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = shortExe,
                        WorkingDirectory = shortWorkDir,
                        UseShellExecute = false
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner ?? this, "启动新实例失败：" + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Writes duo_kai.cmd when it is missing or does not mention hmjc.exe. The script switches
        /// to its own folder, deletes ._* files, exits with 1 if hmjc.exe is absent, and otherwise
        /// starts it. The file is written in UTF-8 without a BOM so the first cmd line stays
        /// intact. Write errors are ignored.
        /// </summary>
        private static void EnsureDuoKaiLauncher(string workDir)
        {
            if (string.IsNullOrWhiteSpace(workDir))
            {
                return;
            }
            try
            {
                string launcher = Path.Combine(workDir, "duo_kai.cmd");
                if (!File.Exists(launcher) || File.ReadAllText(launcher, Encoding.ASCII).IndexOf("hmjc.exe", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    File.WriteAllText(launcher,
                        "@echo off\r\n" +
                        "chcp 65001 >nul\r\n" +
                        "cd /d \"%~dp0\"\r\n" +
                        "del /f /q \"%~dp0._*\" >nul 2>&1\r\n" +
                        "if not exist \"%~dp0hmjc.exe\" exit /b 1\r\n" +
                        "start \"\" \"%~dp0hmjc.exe\"\r\n",
                        new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 仅删除工作目录中的残留：
        ///   1) <c>._*</c> 解压/缓存临时文件
        ///   2) <c>*cache*.exe</c> 旧版缓存启动器（保留名恒为 hmjc.exe）
        /// 其他可执行文件一律不动，避免误删用户程序。
        /// </summary>
        private static void TryCleanupJunkClientExecutables(string workDir)
        {
            // Both passes ignore files that cannot be deleted, and any error while listing the
            // folder ends the cleanup silently.
            if (string.IsNullOrWhiteSpace(workDir) || !Directory.Exists(workDir))
            {
                return;
            }
            try
            {
                foreach (string hidden in Directory.GetFiles(workDir, "._*"))
                {
                    try { File.Delete(hidden); } catch { }
                }
                foreach (string cacheExe in Directory.GetFiles(workDir, "*cache*.exe"))
                {
                    string name = Path.GetFileName(cacheExe) ?? "";
                    if (name.StartsWith("._", StringComparison.Ordinal)
                        || name.IndexOf("cache", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The name hmjc.exe is always spared by the cache pass.
                        if (!string.Equals(name, "hmjc.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(cacheExe); } catch { }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>优先返回同目录可执行文件，否则回退到当前运行的 exe。</summary>
        private static string ResolveMultiOpenExecutable(string workDir)
        {
            // Checks the three names in order and returns the first that passes
            // IsStableClientExecutable. After that it uses the running process's own file,
            // preferring a hmjc.exe beside it. The result is null when nothing qualifies or when
            // reading the process module throws.
            string[] preferred = new[] { "hmjc.exe", "app_release.exe", "号码监测.exe" };
            if (!string.IsNullOrWhiteSpace(workDir))
            {
                foreach (string name in preferred)
                {
                    string candidate = Path.Combine(workDir, name);
                    if (IsStableClientExecutable(candidate))
                    {
                        return candidate;
                    }
                }
            }

            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    string self = p.MainModule?.FileName;
                    if (IsStableClientExecutable(self))
                    {
                        string sameDir = Path.Combine(Path.GetDirectoryName(self) ?? "", "hmjc.exe");
                        if (IsStableClientExecutable(sameDir))
                        {
                            return sameDir;
                        }
                        return self;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
