/*
 * Builds and paints the statistics sections of the main form and keeps the position-chase state
 * for each row. AddStatsSection stacks a title block, a ten-column read-only grid and one control
 * panel per row in the scroll panel, and records each control's y position in the section.
 * StatsSplitGrid_CellPainting draws every body cell from its text. A cell can show a coloured ball
 * with a count line, stacked streak/count bands, a "--" placeholder or grey plain text.
 * UpdatePosChaseSwitchStatsRow advances per-row chase state once per new draw and writes ten
 * display strings into that row. The function-query tab strip and the right-click copy of fields
 * to later rows are built here too.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Microsoft.Win32;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Refreshes one Number- or Function-mode row. The chase state moves only when the latest
        /// draw number changes. First, a number left pending on the previous draw becomes the
        /// displayed number. Next, the displayed number is dropped if the latest ball at the
        /// position matches it or is unknown. Last, with nothing displayed, a latest ball outside
        /// the tracked list becomes pending for the next draw. With updateDisplay false the state
        /// still moves but no cells or boxes are touched.
        /// </summary>
        private void UpdatePosChaseSwitchStatsRow(
            StatsRowUi row,
            DataGridView dataGridView,
            List<DrawRecord> sessionRecords,
            string lotteryCode,
            bool updateDisplay = true)
        {
            // Rows outside the grid, and modes other than Number and Function, return before any
            // state is read or changed.
            if (row == null || dataGridView == null || row.RowIndex < 0 || row.RowIndex >= dataGridView.Rows.Count
                || (row.Mode != StatsRowMode.Number && row.Mode != StatsRowMode.Function))
            {
                return;
            }

            int queryCount = ResolveStatsRowIssueCount(row, 10);
            // windowRecords is treated as newest-first: index 0 supplies the latest draw number
            // and the latest ball below. ResolveStatsRowIssueCount is given 10 as its second
            // argument.
            List<DrawRecord> windowRecords = StatsAnalysis.TakeIssues(sessionRecords, queryCount);
            int maxPos = StatsAnalysis.MaxPosition(lotteryCode);
            // Number rows read the position from NumberBox, passing the row's 1-based index and
            // the range 1..maxPos. Function rows use the 1-based row index directly, so grid row 0
            // tracks position 1.
            int queryPos = row.Mode == StatsRowMode.Number
                ? ReadIssueText(row.NumberBox, row.RowIndex + 1, 1, maxPos)
                : row.RowIndex + 1;

            // With no records or an out-of-range position, all ten cells show "--" and the chase
            // state is cleared. A later valid query then starts from a clean state.
            if (windowRecords.Count == 0 || queryPos < 1 || queryPos > maxPos)
            {
                if (updateDisplay)
                {
                    for (int z = 0; z < 10; z++)
                    {
                        dataGridView.Rows[row.RowIndex].Cells[z].Value = "--";
                    }

                    dataGridView.InvalidateRow(row.RowIndex);
                    if (row.SortedNumbersBox != null)
                    {
                        row.SortedNumbersBox.Text = "";
                    }
                    if (row.HiddenNumbersBox != null)
                    {
                        row.HiddenNumbersBox.Text = "";
                    }
                }

                // This reset runs even when updateDisplay is false, so a hidden refresh still
                // drops stale pending and displayed numbers.
                row.PosChasePendingQueryNum = 0;
                row.PosChaseDisplayQueryNum = 0;
                row.PosChaseLastProcessedDraw = null;
                row.PosChaseNumberModeStartedDraw = null;
                return;
            }

            // A null draw number becomes "" so the ordinal comparison below still works. That
            // comparison is what detects a new draw.
            string latestDrawNum = windowRecords[0].DrawNumber ?? "";
            int hideCount = GetAutoSwitchHideCount(row);
            // Tracked numbers come only from draws before the latest one. This lets the latest
            // ball be tested against what was being tracked before it appeared.
            List<DrawRecord> priorRecords = windowRecords.Count > 1 ? windowRecords.Skip(1).ToList() : new List<DrawRecord>();
            List<int> trackedNumbers = ResolvePosChaseTrackedNumbers(
                row, priorRecords, queryPos, hideCount, lotteryCode);
            int latestBallNum = GetLatestBallAtPosition(windowRecords, queryPos, lotteryCode);

            // A second refresh for the same draw skips this block, so a pending number is promoted
            // at most once per draw.
            if (!string.Equals(latestDrawNum, row.PosChaseLastProcessedDraw, StringComparison.Ordinal))
            {
                row.PosChaseLastProcessedDraw = latestDrawNum;

                // The pending number recorded on the previous draw is shown from now on, and the
                // Number-mode start marker is reset with it.
                if (row.PosChasePendingQueryNum > 0)
                {
                    row.PosChaseDisplayQueryNum = row.PosChasePendingQueryNum;
                    row.PosChasePendingQueryNum = 0;
                    row.PosChaseNumberModeStartedDraw = null;
                }

                // Example: displayed 7, and the ball at this position in the latest draw is 7, so
                // the display clears. It also clears when the latest ball is 0 or negative,
                // meaning it could not be read. A number promoted just above can clear here in the
                // same pass.
                if (row.PosChaseDisplayQueryNum > 0 && (latestBallNum <= 0 || latestBallNum == row.PosChaseDisplayQueryNum))
                {
                    row.PosChaseDisplayQueryNum = 0;
                    row.PosChaseNumberModeStartedDraw = null;
                }

                // Example: tracked {1, 3, 5} and latest ball 8 makes 8 pending, so it is displayed
                // from the next draw. A latest ball of 3, an empty tracked list or an unreadable
                // ball leaves nothing pending.
                if (row.PosChaseDisplayQueryNum <= 0)
                {
                    if (trackedNumbers.Count > 0 && latestBallNum > 0 && !trackedNumbers.Contains(latestBallNum))
                    {
                        row.PosChasePendingQueryNum = latestBallNum;
                    }
                    else
                    {
                        row.PosChasePendingQueryNum = 0;
                    }
                }
            }

            if (!updateDisplay)
            {
                return;
            }

            string[] display = ResolvePosChaseSwitchDisplay(row, windowRecords, queryPos, lotteryCode);
            // While a chased number is displayed, the sorted-numbers box is filled from the balls
            // in the display strings. Otherwise it uses the hot ranking for this position over the
            // prior draws, and falls back to the display strings when that ranking is empty.
            if (row.PosChaseDisplayQueryNum > 0)
            {
                UpdateRowSortedNumbersFromBallList(row, ExtractBallNumbersFromDisplay(display, lotteryCode));
            }
            else
            {
                List<int> positionHot = GetPositionHotRankedBallNumbers(priorRecords, queryPos, lotteryCode);
                if (positionHot.Count > 0)
                {
                    UpdateRowSortedNumbersFromBallList(row, positionHot);
                }
                else
                {
                    UpdateRowSortedNumbersFromBallList(row, ExtractBallNumbersFromDisplay(display, lotteryCode));
                }
            }

            // display is read at indices 0 to 9, one string per grid column, so it must hold at
            // least ten entries.
            for (int z = 0; z < 10; z++)
            {
                dataGridView.Rows[row.RowIndex].Cells[z].Value = display[z];
            }

            // Invalidating the row makes the custom cell painter redraw the new strings.
            dataGridView.InvalidateRow(row.RowIndex);
        }

        /// <summary>
        /// Builds the function-query header. A hidden, zero-size TabControl on
        /// section.FunctionQueryCombo holds the selected index, and a strip of buttons acts as the
        /// visible tabs. Clicks go to SelectFunctionQueryTab, and header colours are restored
        /// through SyncFunctionQueryTabHeaderStyle. A Save button sits to the right of the strip,
        /// and ApplyFunctionQueryTabVisibility runs once everything is attached to the section.
        /// </summary>
        private Panel CreateStatsFunctionQueryComboPanel(int y, StatsSectionUi section)
        {
            string[] items = StatsFunctionQueryTabNames;
            EnsureStatsFunctionQueryTabFonts();

            Panel panel = new Panel { Location = new Point(4, y), Size = new Size(StatsFunctionQueryHeaderWidth, StatsFunctionQueryComboHeight), BackColor = Color.White };

            // The TabControl is never shown. It exists so its SelectedIndex can serve as the
            // current tab, as the hover handler reads it.
            section.FunctionQueryCombo = new TabControl
            {
                Location = new Point(0, 0),
                Size = new Size(0, 0),
                Visible = false,
                TabStop = false
            };
            // Pages come from StatsFunctionQueryTabNames, while header buttons come from
            // StatsFunctionQueryTabCount and StatsFunctionQueryTabWidths. These are separate
            // sources, and the button loop indexes StatsFunctionQueryTabWidths up to the count.
            for (int i = 0; i < items.Length; i++)
            {
                section.FunctionQueryCombo.TabPages.Add(new TabPage(items[i]));
            }

            // Starting on page 0 gives the header styling a defined selection before the first
            // sync.
            section.FunctionQueryCombo.SelectedIndex = 0;
            panel.Controls.Add(section.FunctionQueryCombo);

            Panel tabStrip = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(StatsFunctionQueryBarWidth, StatsFunctionQueryComboHeight),
                BackColor = StatsFunctionQueryTabInactiveBackColor
            };
            // The border is drawn at width-1 and height-1 so the right and bottom edges fall
            // inside the strip and stay visible.
            tabStrip.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen borderPen = new Pen(StatsFunctionQueryTabBarBorderColor))
                {
                    e.Graphics.DrawRectangle(borderPen, 0, 0, tabStrip.Width - 1, tabStrip.Height - 1);
                }
            };
            section.FunctionQueryTabStrip = tabStrip;
            section.FunctionQueryTabHeaders = new Control[StatsFunctionQueryTabCount];

            int tabX = 0;
            // Buttons are placed left to right, with tabX adding up each width. The strip itself
            // is StatsFunctionQueryBarWidth wide, whatever the buttons' total width.
            for (int i = 0; i < StatsFunctionQueryTabCount; i++)
            {
                int width = StatsFunctionQueryTabWidths[i];
                Button tab = new Button
                {
                    Text = GetFunctionQueryTabDisplayName(i),
                    Location = new Point(tabX, 0),
                    Size = new Size(width, StatsFunctionQueryComboHeight),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Cursor = Cursors.Hand,
                    TabStop = false
                };
                // A for-loop variable is shared across iterations in C#, so each handler copies
                // its own index here. Without the copy, every tab would see the final value.
                int tabIndex = i;
                tab.Click += delegate(object s, EventArgs e)
                {
                    SelectFunctionQueryTab(section, tabIndex);
                };
                // Hover colours apply only to tabs that are not selected, so the selected tab
                // keeps its active look.
                tab.MouseEnter += delegate(object s, EventArgs e)
                {
                    if (section.FunctionQueryCombo != null && section.FunctionQueryCombo.SelectedIndex != tabIndex)
                    {
                        tab.BackColor = StatsFunctionQueryTabHoverBackColor;
                        tab.ForeColor = StatsFunctionQueryTabActiveBackColor;
                    }
                };
                // On leave, all headers are restyled from the current selection rather than
                // resetting this button alone. That also fixes any tab whose hover colour was left
                // behind.
                tab.MouseLeave += delegate(object s, EventArgs e)
                {
                    SyncFunctionQueryTabHeaderStyle(section);
                };
                section.FunctionQueryTabHeaders[i] = tab;
                tabStrip.Controls.Add(tab);
                tabX += width;
            }

            panel.Controls.Add(tabStrip);
            // The first styling pass runs after every header button exists and is stored in
            // FunctionQueryTabHeaders.
            SyncFunctionQueryTabHeaderStyle(section);

            // The save panel sits past the tab bar, separated by StatsFunctionQueryHeaderGap
            // pixels.
            Panel saveRow = new Panel
            {
                Location = new Point(StatsFunctionQueryBarWidth + StatsFunctionQueryHeaderGap, 0),
                Size = new Size(StatsFunctionQuerySaveWidth, StatsFunctionQueryComboHeight),
                BackColor = Color.FromArgb(245, 245, 245)
            };
            Button saveButton = new Button
            {
                Text = "保存",
                Size = new Size(StatsFunctionQuerySaveWidth, StatsFunctionQueryComboHeight),
                Location = new Point(0, 0),
                Font = _statsFunctionQueryTabFont,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = StatsFunctionQueryTabSaveBackColor,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            saveButton.FlatAppearance.BorderSize = 1;
            saveButton.FlatAppearance.BorderColor = Color.FromArgb(10, 110, 85);
            saveButton.MouseEnter += delegate(object s, EventArgs e)
            {
                saveButton.BackColor = StatsFunctionQueryTabSaveHoverBackColor;
            };
            saveButton.MouseLeave += delegate(object s, EventArgs e)
            {
                saveButton.BackColor = StatsFunctionQueryTabSaveBackColor;
            };
            // Saving runs SaveStatsInputs(true). FormClosing runs the same method with false.
            saveButton.Click += delegate(object s, EventArgs e)
            {
                SaveStatsInputs(true);
            };
            saveRow.Controls.Add(saveButton);
            panel.Controls.Add(saveRow);
            section.FunctionQuerySavePanel = saveRow;

            ApplyFunctionQueryTabVisibility(section);
            return panel;
        }

        /// <summary>
        /// Adds one section to _statsSections and to the scroll panel: a header block, then the
        /// grid, then one control panel per row. Each control is tracked with its y position.
        /// Returns the y where the next section can start. Example, three rows starting at y=0: a
        /// Cycle section puts its grid at 18+30+2=50 and returns 50+128+8=186. Any other mode puts
        /// the grid at 18+2=20 and returns 156.
        /// </summary>
        private int AddStatsSection(string title, StatsRowMode mode, int y, int[] defaultIssues, int rowCount = 3)
        {
            StatsSectionUi section = new StatsSectionUi { Mode = mode };
            _statsSections.Add(section);

            section.HeaderPanel = CreateStatsHeaderBlock(title, y, mode == StatsRowMode.Cycle);
            section.Track(section.HeaderPanel, y);
            _statsScroll.Controls.Add(section.HeaderPanel);
            // Only Cycle sections show the coloured 1 to 10 header, so only they reserve
            // StatsHeaderHeight under the title.
            y += StatsTitleHeight + (mode == StatsRowMode.Cycle ? StatsHeaderHeight + StatsHeaderGap : StatsHeaderGap);

            section.Grid = CreateStatsGrid(mode, y, rowCount);
            section.Track(section.Grid, y);
            _statsScroll.Controls.Add(section.Grid);

            int rowPanelBase = y;
            for (int i = 0; i < rowCount; i++)
            {
                // When defaultIssues is shorter than rowCount, its last value repeats. For
                // example, {10, 20} over three rows gives 10, 20, 20. The array must hold at least
                // one entry.
                int issueDefault = i < defaultIssues.Length ? defaultIssues[i] : defaultIssues[defaultIssues.Length - 1];
                // The 1 px offset matches the grid's top border, and the StatsRowHeight step keeps
                // panel i level with grid row i.
                int panelY = rowPanelBase + 1 + i * StatsRowHeight;
                StatsRowUi row = CreateStatsRowControls(section, mode, panelY, issueDefault, i + 1, i);
                row.Grid = section.Grid;
                section.Rows.Add(row);
                section.Track(row.ControlPanel, panelY);
                _statsScroll.Controls.Add(row.ControlPanel);
            }

            // Uses the grid's actual height plus an 8 px gap, so the result follows whatever
            // CreateStatsGrid sized.
            return rowPanelBase + section.Grid.Height + 8;
        }

        /// <summary>
        /// Returns a white block holding the bold title. When showColoredHeader is set, the block
        /// is StatsHeaderHeight taller and its Paint handler draws the numbered header below the
        /// title.
        /// </summary>
        private Panel CreateStatsHeaderBlock(string title, int y, bool showColoredHeader)
        {
            int blockHeight = StatsTitleHeight + (showColoredHeader ? StatsHeaderHeight : 0);
            Panel block = new Panel
            {
                Location = new Point(4, y),
                Size = new Size(StatsGridWidth, blockHeight),
                BackColor = Color.White
            };

            Label titleLabel = new Label
            {
                Text = title,
                Location = new Point(0, 0),
                Size = new Size(StatsGridWidth, StatsTitleHeight),
                Font = new Font(Font.FontFamily, 9f, FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.BottomLeft,
                BackColor = Color.White
            };
            block.Controls.Add(titleLabel);

            if (showColoredHeader)
            {
                // The header is painted, not built from child controls. It starts at
                // y=StatsTitleHeight, just under the title label.
                block.Paint += StatsHeaderBlock_Paint;
            }

            return block;
        }

        private void StatsHeaderBlock_Paint(object sender, PaintEventArgs e)
        {
            PaintStatsHeaderRow(e.Graphics, StatsTitleHeight);
        }

        private void PaintStatsHeaderRow(Graphics g, int top)
        {
            PaintTrackHeaderRow(g, 0, top, StatsColWidth, StatsHeaderHeight);
        }

        /// <summary>
        /// Draws ten adjacent cells numbered 1 to 10. Each cell is filled with BallColor(num),
        /// outlined in grey, and labelled in BallForeColor(num). With cellWidth 42, cell 10 covers
        /// left+378 to left+420, which fits inside the 422 px grid width.
        /// </summary>
        private void PaintTrackHeaderRow(Graphics g, int left, int top, int cellWidth, int cellHeight)
        {
            using (Pen borderPen = new Pen(Color.FromArgb(110, 110, 110)))
            {
                for (int num = 1; num <= 10; num++)
                {
                    Rectangle rect = new Rectangle(left + (num - 1) * cellWidth, top, cellWidth, cellHeight);
                    using (SolidBrush brush = new SolidBrush(StatsAnalysis.BallColor(num)))
                    {
                        g.FillRectangle(brush, rect);
                    }

                    g.DrawRectangle(borderPen, rect);
                    TextRenderer.DrawText(
                        g,
                        num.ToString(),
                        _statsHeaderFont,
                        rect,
                        StatsAnalysis.BallForeColor(num),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>
        /// Builds a stand-alone header panel that paints the same numbered row at top 0 with a
        /// ClearType text hint.
        /// </summary>
        private Panel CreateStatsColoredHeaderPanel(int y)
        {
            Panel panel = new Panel
            {
                Location = new Point(4, y),
                Size = new Size(StatsGridWidth, StatsHeaderHeight),
                BackColor = Color.White
            };
            panel.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                PaintStatsHeaderRow(e.Graphics, 0);
            };
            return panel;
        }

        /// <summary>
        /// Creates the fixed grid: no headers, scrollbars, resizing or editing. Its height is
        /// rowCount*StatsRowHeight+2, where the 2 px is the FixedSingle border, so three rows give
        /// 128 px.
        /// </summary>
        private DataGridView CreateStatsGrid(StatsRowMode mode, int y, int rowCount)
        {
            int gridHeight = StatsRowHeight * rowCount + 2;
            Font gridFont = new Font(Font.FontFamily, 8.5f, FontStyle.Regular);
            DataGridView grid = new DataGridView
            {
                Location = new Point(4, y),
                Size = new Size(StatsGridWidth, gridHeight),
                RowHeadersVisible = false,
                ColumnHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                ScrollBars = ScrollBars.None,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                RowTemplate = { Height = StatsRowHeight },
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(210, 210, 210),
                EnableHeadersVisualStyles = false,
                ShowCellToolTips = false,
                Font = gridFont,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, WrapMode = DataGridViewTriState.False, Padding = new Padding(0, 4, 0, 4) }
            };

            // Ten columns of StatsColWidth (42) give 420 px inside the 422 px grid.
            for (int col = 0; col < 10; col++)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = "",
                    Width = StatsColWidth,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = gridFont }
                });
            }

            for (int row = 0; row < rowCount; row++)
            {
                // Each row starts with ten empty strings, which the painter draws as blank cells.
                grid.Rows.Add("", "", "", "", "", "", "", "", "", "");
                grid.Rows[row].Height = StatsRowHeight;
                for (int col = 0; col < 10; col++)
                {
                    grid.Rows[row].Cells[col].Style.BackColor = Color.White;
                    grid.Rows[row].Cells[col].Style.ForeColor = Color.Black;
                    grid.Rows[row].Cells[col].Style.Font = gridFont;
                    grid.Rows[row].Cells[col].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    grid.Rows[row].Cells[col].Style.WrapMode = DataGridViewTriState.False;
                    // The selection colours match the background the painter uses for selected
                    // cells.
                    grid.Rows[row].Cells[col].Style.SelectionBackColor = Color.FromArgb(230, 240, 255);
                    grid.Rows[row].Cells[col].Style.SelectionForeColor = Color.Black;
                }
            }

            // The painter ignores grids whose Tag is null, so setting the mode here turns on
            // custom drawing.
            grid.Tag = mode;
            grid.CellPainting += StatsSplitGrid_CellPainting;
            EnableGridDoubleBuffer(grid);

            return grid;
        }

        /// <summary>
        /// Paints every body cell by hand. It fills the background and draws the border first, then
        /// picks a layout from the cell text. Smoothing and text hint are changed on the shared
        /// Graphics, so every exit path restores both values and sets Handled to stop default
        /// painting.
        /// </summary>
        private void StatsSplitGrid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Header cells, with a negative row or column index, fall through to default painting.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            var dgv = sender as DataGridView;
            if (dgv == null || dgv.Tag == null)
            {
                return;
            }

            Rectangle bounds = e.CellBounds;
            Color background = (e.State & DataGridViewElementStates.Selected) != 0 ? Color.FromArgb(230, 240, 255) : Color.White;

            SmoothingMode oldSmoothing = e.Graphics.SmoothingMode;
            TextRenderingHint oldHint = e.Graphics.TextRenderingHint;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            using (SolidBrush brush = new SolidBrush(background))
            {
                e.Graphics.FillRectangle(brush, bounds);
            }

            ControlPaint.DrawBorder(e.Graphics, bounds, dgv.GridColor, ButtonBorderStyle.Solid);

            string text = Convert.ToString(e.FormattedValue == null ? "" : e.FormattedValue);
            // An empty cell keeps only its background and border.
            if (string.IsNullOrEmpty(text))
            {
                e.Handled = true;
                e.Graphics.SmoothingMode = oldSmoothing;
                e.Graphics.TextRenderingHint = oldHint;
                return;
            }

            // "--" is the placeholder written by UpdatePosChaseSwitchStatsRow, drawn in plain
            // black.
            if (text == "--")
            {
                TextRenderer.DrawText(e.Graphics, text, dgv.Font, bounds, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                e.Handled = true;
                e.Graphics.SmoothingMode = oldSmoothing;
                e.Graphics.TextRenderingHint = oldHint;
                return;
            }

            // The text is split on line breaks, with blank lines dropped. If the first line is not
            // a ball digit for TryParseFunctionBallDigit, every line is joined with spaces and
            // drawn as wrapped grey text.
            string[] parts = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int ballNum;
            if (!TryParseFunctionBallDigit(parts.Length > 0 ? parts[0] : "", out ballNum))
            {
                string plainText = string.Join(" ", parts);
                TextRenderer.DrawText(
                    e.Graphics,
                    plainText,
                    dgv.Font,
                    bounds,
                    Color.FromArgb(100, 105, 115),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                e.Handled = true;
                e.Graphics.SmoothingMode = oldSmoothing;
                e.Graphics.TextRenderingHint = oldHint;
                return;
            }

            // Text such as "3", "2连", "5次" on separate lines takes the streak-band layout. Any
            // other ball text draws a ball in the top half and its second line, if there is one,
            // below it.
            if (parts.Length >= 3 && parts[1].EndsWith("连") && parts[2].EndsWith("次"))
            {
                PaintLinkedStreakCell(
                    e.Graphics,
                    bounds,
                    ballNum,
                    parts,
                    dgv,
                    e.RowIndex);
            }
            else
            {
                // Example for a 42x42 cell: half is 21 and the diameter is min(36, 18)=18. The
                // ball sits at X+12, Y+2, and the count text fills Y+21 to Y+40.
                int half = bounds.Height / 2;
                int ballDiameter = Math.Min(bounds.Width - 6, half - 3);
                Rectangle ballRect = new Rectangle(
                    bounds.X + (bounds.Width - ballDiameter) / 2,
                    bounds.Y + 2,
                    ballDiameter,
                    ballDiameter);

                string countText = parts.Length > 1 ? parts[1] : "";
                bool highlightState = IsStatsGridBallHighlighted(dgv, e.RowIndex, ballNum);
                DrawColoredBall(e.Graphics, ballRect, ballNum, _statsCycleNumFont, highlightState);
                Rectangle countRect = new Rectangle(bounds.X + 1, bounds.Y + half, bounds.Width - 2, half - 2);
                TextRenderer.DrawText(e.Graphics, countText, _statsCycleCountFont, countRect, Color.FromArgb(60, 60, 60), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            e.Handled = true;

            e.Graphics.SmoothingMode = oldSmoothing;
            e.Graphics.TextRenderingHint = oldHint;
        }

        /// <summary>
        /// Reads streak/count pairs from index 1 in steps of two. It stops at the first pair that
        /// does not end in 连 and 次. Example: "4", "3连", "2次", "5连", "1次", "x" yields two bands, and
        /// the unpaired tail is ignored.
        /// </summary>
        private static List<LinkedStreakBand> ParseLinkedStreakBands(string[] parts)
        {
            var bands = new List<LinkedStreakBand>();
            for (int i = 1; i + 1 < parts.Length; i += 2)
            {
                if (!parts[i].EndsWith("连") || !parts[i + 1].EndsWith("次"))
                    break;
                bands.Add(new LinkedStreakBand { StreakText = parts[i], CountText = parts[i + 1] });
            }
            return bands;
        }

        /// <summary>
        /// Draws one band. Text-only bands put the vertical streak number in a 12 px left column
        /// and centre the count beside it. Ball bands add a coloured ball above the count to the
        /// right of that column.
        /// </summary>
        private void PaintLinkedStreakBand(
            Graphics g,
            Rectangle band,
            int ballNum,
            string streakText,
            string countText,
            bool showBall,
            bool highlight)
        {
            // A trailing 连 is stripped, so "12连" shows "12". If the text was only "连", stripping
            // leaves nothing, so the original text is kept.
            string trimmedStreak = (streakText ?? "").Trim();
            string streakNum = trimmedStreak.EndsWith("连")
                ? trimmedStreak.Substring(0, trimmedStreak.Length - 1)
                : trimmedStreak;
            if (string.IsNullOrEmpty(streakNum))
            {
                streakNum = trimmedStreak;
            }

            // Text-only bands are the upper bands of a multi-band cell.
            if (!showBall)
            {
                // 连数竖排在左侧，有独立列宽，不与号码重叠。
                Rectangle streakRect = new Rectangle(
                    band.X + 1,
                    band.Y,
                    StatsLinkedStreakColWidth,
                    band.Height);
                DrawLinkedStreakVerticalText(g, streakRect.X, streakRect.Y, streakRect.Width, streakRect.Height, streakNum);

                // The count area is the band width minus the streak column and 4 px of gaps. For
                // example, 40 px of inner width leaves 24 px.
                Rectangle countBgHidden = new Rectangle(
                    streakRect.Right + 2,
                    band.Y,
                    band.Width - streakRect.Width - 2 - 2,
                    band.Height);
                TextRenderer.DrawText(
                    g,
                    countText,
                    _statsLinkedCountFont,
                    countBgHidden,
                    Color.FromArgb(35, 35, 35),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                return;
            }

            // 带号码段：号码在上方区域居中，次数文字贴圆下沿。
            int countBandHeight = Math.Min(StatsLinkedCountBandHeight, Math.Max(12, band.Height / 3));
            // Example for a 76 px band: 76/3=25 gives max(12, 25)=25, which is capped at
            // StatsLinkedCountBandHeight to 16. That leaves topHeight=60 for the streak column and
            // the ball.
            int topHeight = Math.Max(1, band.Height - countBandHeight);

            Rectangle streakRectShown = new Rectangle(
                band.X + 1,
                band.Y,
                StatsLinkedStreakColWidth,
                topHeight);
            DrawLinkedStreakVerticalText(g, streakRectShown.X, streakRectShown.Y, streakRectShown.Width, streakRectShown.Height, streakNum);

            Rectangle ballBg = new Rectangle(
                streakRectShown.Right + 1,
                band.Y,
                band.Width - streakRectShown.Width - 2 - 1,
                topHeight);

            // The diameter is capped at 17 and never drops below 14, even when the space is
            // smaller. A 40 px band gives ballBg width 25 and a diameter of min(17, min(23,
            // 58))=17.
            int diameter = Math.Min(17, Math.Min(ballBg.Width - 2, topHeight - 2));
            if (diameter < 14)
            {
                diameter = 14;
            }

            Rectangle ballRect = new Rectangle(
                ballBg.X + (ballBg.Width - diameter) / 2,
                ballBg.Y + (ballBg.Height - diameter) / 2,
                diameter,
                diameter);
            DrawColoredBall(g, ballRect, ballNum, _statsLinkedBallNumFont, highlight);

            // The count text sits directly under the ball, 2 px wider than the ball on each side.
            Rectangle countBg = new Rectangle(
                ballRect.X - 2,
                band.Y + topHeight,
                ballRect.Width + 4,
                countBandHeight);

            TextRenderer.DrawText(
                g,
                countText,
                _statsLinkedCountFont,
                countBg,
                Color.FromArgb(35, 35, 35),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Splits the height in half: the streak digits go on top and the character 连 below. Each
        /// part is at least 8 px, so an 18 px rectangle gives 9 and 9. A very short rectangle can
        /// draw past its bottom edge.
        /// </summary>
        private void DrawLinkedStreakVerticalText(
            Graphics g,
            int left,
            int top,
            int width,
            int height,
            string streakNum)
        {
            // 数字 + 连 竖排两段，中间不留白。
            int digitHeight = Math.Max(8, height / 2);
            Rectangle digitRect = new Rectangle(left, top, width, digitHeight);
            Rectangle chainRect = new Rectangle(left, top + digitHeight, width, Math.Max(8, height - digitHeight));

            TextRenderer.DrawText(g, streakNum, _statsLinkedStreakFont, digitRect, Color.FromArgb(35, 35, 35),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "连", _statsLinkedStreakFont, chainRect, Color.FromArgb(35, 35, 35),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// A single band fills the cell's inner rectangle and shows the ball. With several bands,
        /// all but the last are stacked as text-only bands of StatsLinkedExtraBandHeight, and the
        /// last band carries the ball and its count.
        /// </summary>
        private void PaintLinkedStreakCell(
            Graphics g,
            Rectangle bounds,
            int ballNum,
            string[] parts,
            DataGridView grid,
            int rowIndex)
        {
            List<LinkedStreakBand> bands = ParseLinkedStreakBands(parts);
            if (bands.Count == 0)
                return;

            bool highlight = IsStatsGridBallHighlighted(grid, rowIndex, ballNum);
            // Shrinking by 1 px keeps the drawing inside the cell border.
            Rectangle inner = Rectangle.Inflate(bounds, -1, -1);
            if (bands.Count == 1)
            {
                PaintLinkedStreakBand(
                    g,
                    inner,
                    ballNum,
                    bands[0].StreakText,
                    bands[0].CountText,
                    true,
                    highlight);
                return;
            }

            // 上方各段 18px 仅文字；圆号+计数放在最下段。
            const int textBandHeight = StatsLinkedExtraBandHeight;
            // Example: a 78 px linked row leaves 76 px inside. Three bands give two text bands of
            // 36 px in total and ballBandHeight=max(40, 40)=40, placed at inner.Y+36.
            int textBandCount = bands.Count - 1;
            int fixedTextHeight = textBandCount * textBandHeight;
            // The 40 px floor can exceed the remaining space. The ball band's height is clipped to
            // inner.Bottom below.
            int ballBandHeight = Math.Max(40, inner.Height - fixedTextHeight);

            int y = inner.Y;
            for (int i = 0; i < textBandCount; i++)
            {
                Rectangle textBand = new Rectangle(inner.X, y, inner.Width, textBandHeight);
                PaintLinkedStreakBand(
                    g,
                    textBand,
                    ballNum,
                    bands[i].StreakText,
                    bands[i].CountText,
                    false,
                    highlight);
                y += textBandHeight;
            }

            Rectangle ballBand = new Rectangle(
                inner.X,
                y,
                inner.Width,
                Math.Min(ballBandHeight, inner.Bottom - y));
            PaintLinkedStreakBand(
                g,
                ballBand,
                ballNum,
                bands[bands.Count - 1].StreakText,
                bands[bands.Count - 1].CountText,
                true,
                highlight);
        }

        /// <summary>
        /// Returns the parsed ball digit, or 1 when the text does not parse.
        /// </summary>
        private static int ParseBallNumber(string text)
        {
            int n;
            if (TryParseFunctionBallDigit(text, out n))
            {
                return n;
            }
            return 1;
        }

        /// <summary>
        /// Hooks a right-button release on the control. While the chase number query is active,
        /// that release copies the given field ("mid", "issue", "hide" or "all") from this row to
        /// later rows. Null arguments or an empty key attach nothing.
        /// </summary>
        private void AttachChaseQueryRightClickSync(Control control, StatsRowUi row, string fieldKey)
        {
            if (control == null || row == null || string.IsNullOrEmpty(fieldKey))
            {
                return;
            }

            control.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right && IsChaseNumberQueryActive())
                {
                    SyncChaseQueryFieldBelow(row, fieldKey);
                }
            };
        }

        /// <summary>
        /// Copies the trimmed mid, issue and hide-count text from a Number row to the Number rows
        /// after it in Section.Rows that share its grid. Rows before the source are skipped by the
        /// sawSource flag. Each row that really changes is refreshed with UpdateStatsRow and
        /// counted.
        /// </summary>
        private void SyncChaseQueryFieldBelow(StatsRowUi sourceRow, string fieldKey)
        {
            if (sourceRow == null || sourceRow.Section == null || sourceRow.Mode != StatsRowMode.Number
                || string.IsNullOrEmpty(fieldKey))
            {
                return;
            }

            bool syncMid = fieldKey == "mid" || fieldKey == "all";
            bool syncIssue = fieldKey == "issue" || fieldKey == "all";
            bool syncHide = fieldKey == "hide" || fieldKey == "all";

            // Source values are trimmed, and targets are compared ordinally against them. A target
            // holding the same text with extra spaces therefore still gets overwritten and
            // refreshed.
            string sourceMid = sourceRow.MidBox != null ? (sourceRow.MidBox.Text ?? "").Trim() : "";
            string sourceIssue = sourceRow.IssueBox != null ? (sourceRow.IssueBox.Text ?? "").Trim() : "";
            string sourceHide = sourceRow.HideCountBox != null ? (sourceRow.HideCountBox.Text ?? "").Trim() : "";
            // A row without its own grid falls back to the section grid. The same rule is applied
            // to each target, so rows are matched on the grid they actually draw into.
            DataGridView sourceGrid = sourceRow.Grid ?? sourceRow.Section.Grid;

            bool sawSource = false;
            int syncedRows = 0;
            foreach (StatsRowUi row in sourceRow.Section.Rows)
            {
                if (row.Mode != StatsRowMode.Number || (row.Grid ?? row.Section.Grid) != sourceGrid)
                {
                    continue;
                }

                if (row == sourceRow)
                {
                    sawSource = true;
                    continue;
                }

                if (!sawSource)
                {
                    continue;
                }

                bool changed = false;
                if (syncMid && row.MidBox != null && !string.Equals(row.MidBox.Text, sourceMid, StringComparison.Ordinal))
                {
                    row.MidBox.Text = sourceMid;
                    changed = true;
                }
                if (syncIssue && row.IssueBox != null && !string.Equals(row.IssueBox.Text, sourceIssue, StringComparison.Ordinal))
                {
                    row.IssueBox.Text = sourceIssue;
                    changed = true;
                }
                if (syncHide && row.HideCountBox != null && !string.Equals(row.HideCountBox.Text, sourceHide, StringComparison.Ordinal))
                {
                    row.HideCountBox.Text = sourceHide;
                    changed = true;
                }

                if (changed)
                {
                    UpdateStatsRow(row);
                    syncedRows++;
                }
            }

            // The status names the copied field. For example, "issue" over two rows shows "已同步期到下方
            // 2 行". An unknown key sets none of the copy flags, so nothing changes and no message
            // is shown.
            if (_statusLabel != null && syncedRows > 0)
            {
                _statusLabel.Text = string.Format(
                    "已同步{0}到下方 {1} 行",
                    fieldKey == "hide" ? "码" : (fieldKey == "issue" ? "期" : (fieldKey == "mid" ? "号码B" : "号码B/期/码")),
                    syncedRows);
            }
        }
    }
}
