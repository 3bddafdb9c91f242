using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LotteryMonitor
{
    /// <summary>
    /// Display text for one output row; null fields are shown as "".
    /// </summary>
    internal sealed class OutputQueryRowData
    {
        public string PositionText = "", IssueCountText = "", SortedNumbersText = "", HideCountText = "", NumbersText = "";
    }

    internal sealed class OutputQueryHideCountChangedEventArgs : EventArgs
    {
        public OutputQueryHideCountChangedEventArgs(int rowIndex, string hideCountText) { RowIndex = rowIndex; HideCountText = hideCountText; }
        public int RowIndex { get; private set; }
        public string HideCountText { get; private set; }
    }

    /// <summary>输出窗口：绑定一个查询标签，显示其 10 行（位置、期数、号码、码、右侧号码）；码可改，双击码向下填充。</summary>
    internal sealed class OutputQueryForm : Form
    {
        /// <summary>
        /// Fixed at 10 rows. SetRows blanks rows beyond the list and ignores extra entries.
        /// </summary>
        private const int RowCount = 10;
        private const int RowHeight = 34;
        private readonly Label _titleLabel;
        private readonly Label[] _positionLabels = new Label[RowCount];
        private readonly Label[] _issueLabels = new Label[RowCount];
        private readonly TextBox[] _sortedBoxes = new TextBox[RowCount];
        private readonly TextBox[] _hideCountBoxes = new TextBox[RowCount];
        private readonly TextBox[] _numbersBoxes = new TextBox[RowCount];
        /// <summary>
        /// True while code writes the boxes, so HideCountChanged fires only for user edits, never
        /// for programmatic refreshes.
        /// </summary>
        private bool _suppressEvents;

        public OutputQueryForm(int panelIndex)
        {
            PanelIndex = panelIndex;
            Text = "查询条件" + panelIndex;
            Font = new Font("Microsoft YaHei UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(330, 450);
            BackColor = Color.FromArgb(245, 245, 245);

            _titleLabel = new Label
            {
                AutoSize = false,
                Size = new Size(220, 24),
                Location = new Point(8, 6),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font.FontFamily, 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 102, 204)
            };
            var settingsBtn = new Button { Text = "设置", Size = new Size(60, 26), Location = new Point(240, 4) };
            settingsBtn.Click += (s, e) => SettingsClicked?.Invoke(this, EventArgs.Empty);
            Controls.Add(_titleLabel);
            Controls.Add(settingsBtn);

            string[] headers = { "位置", "期", "号码", "码", "号码" };
            // X positions match the row controls placed below (6, 38, 80, 172, 206).
            int[] headerX = { 6, 40, 80, 174, 208 };
            for (int c = 0; c < headers.Length; c++)
                Controls.Add(new Label { Text = headers[c], AutoSize = true, Location = new Point(headerX[c], 36), ForeColor = Color.FromArgb(50, 60, 75) });

            for (int i = 0; i < RowCount; i++)
            {
                // Per-iteration copy. A for-loop variable is shared by all lambdas, so without it
                // every handler would report RowCount.
                int rowIndex = i;
                // Rows start at y=56 and are 34 px apart. The last row is at 56+9*34=362, inside
                // the 450 px form.
                int y = 56 + i * RowHeight;
                _positionLabels[i] = new Label { AutoSize = false, Size = new Size(30, 20), Location = new Point(6, y + 2), TextAlign = ContentAlignment.MiddleCenter };
                _issueLabels[i] = new Label { AutoSize = false, Size = new Size(36, 20), Location = new Point(38, y + 2), TextAlign = ContentAlignment.MiddleCenter };
                _sortedBoxes[i] = CreateNumbersBox(80, y);
                _hideCountBoxes[i] = new TextBox
                {
                    Width = 28,
                    Location = new Point(172, y),
                    TextAlign = HorizontalAlignment.Center,
                    BorderStyle = BorderStyle.FixedSingle
                };
                _hideCountBoxes[i].TextChanged += (s, e) =>
                {
                    if (!_suppressEvents)
                        HideCountChanged?.Invoke(this, new OutputQueryHideCountChangedEventArgs(rowIndex, _hideCountBoxes[rowIndex].Text));
                };
                // Raises only a request carrying the row index; the actual fill-down is left to
                // the subscriber.
                _hideCountBoxes[i].DoubleClick += (s, e) => HideCountFillBelowRequested?.Invoke(this, rowIndex);
                _numbersBoxes[i] = CreateNumbersBox(206, y);
                Controls.AddRange(new Control[] { _positionLabels[i], _issueLabels[i], _sortedBoxes[i], _hideCountBoxes[i], _numbersBoxes[i] });
            }
        }

        public int PanelIndex { get; private set; }
        public event EventHandler SettingsClicked;
        public event EventHandler<OutputQueryHideCountChangedEventArgs> HideCountChanged;
        public event EventHandler<int> HideCountFillBelowRequested;

        public void SetTabTitle(string tabTitle)
        {
            _titleLabel.Text = tabTitle ?? "";
            Text = "查询条件" + PanelIndex + (string.IsNullOrEmpty(tabTitle) ? "" : " - " + tabTitle);
        }

        public void SetRows(List<OutputQueryRowData> rows)
        {
            // Cleared in finally, so a throwing setter cannot leave events permanently suppressed.
            _suppressEvents = true;
            try
            {
                for (int i = 0; i < RowCount; i++)
                {
                    // A null or short list blanks the remaining rows instead of leaving stale
                    // text.
                    OutputQueryRowData row = rows != null && i < rows.Count ? rows[i] : null;
                    _positionLabels[i].Text = row != null ? row.PositionText ?? "" : "";
                    _issueLabels[i].Text = row != null ? row.IssueCountText ?? "" : "";
                    _sortedBoxes[i].Text = row != null ? row.SortedNumbersText ?? "" : "";
                    _hideCountBoxes[i].Text = row != null ? row.HideCountText ?? "" : "";
                    _numbersBoxes[i].Text = row != null ? row.NumbersText ?? "" : "";
                }
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        public void UpdateRowNumbers(int rowIndex, string hideCountText, string sortedNumbersText, string numbersText)
        {
            // Out-of-range indexes are ignored without error.
            if (rowIndex < 0 || rowIndex >= RowCount) return;
            _suppressEvents = true;
            try
            {
                _hideCountBoxes[rowIndex].Text = hideCountText ?? "";
                _sortedBoxes[rowIndex].Text = sortedNumbersText ?? "";
                _numbersBoxes[rowIndex].Text = numbersText ?? "";
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        /// <summary>
        /// Read-only box that copies its trimmed text to the clipboard on click. Empty text leaves
        /// the clipboard untouched, and clipboard failures, such as another process holding it, are
        /// swallowed.
        /// </summary>
        private static TextBox CreateNumbersBox(int x, int y)
        {
            var box = new TextBox
            {
                Width = 88,
                Location = new Point(x, y),
                ReadOnly = true,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            box.Click += (s, e) =>
            {
                string text = (box.Text ?? "").Trim();
                if (text.Length == 0) return;
                try { Clipboard.SetText(text); }
                catch { }
            };
            return box;
        }
    }
}
