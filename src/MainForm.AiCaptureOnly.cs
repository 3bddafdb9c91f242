using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm
    {
        /// <summary>AI抓码期数 N：期数框优先，否则取设置 ai_capture_issue；1–9999，无效按 40。</summary>
        private int GetAiCapturePeriodCount()
        {
            // Once the bar exists its box wins, even when empty or invalid; the parse then falls
            // back to 40.
            string text = _aiCaptureOnlyIssueBox != null
                ? _aiCaptureOnlyIssueBox.Text
                : (_appSettings != null ? _appSettings.AiCaptureIssue : "40");
            return ParseStoredIssueCount(text, 40);
        }

        /// <summary>客户B（仅动态抓码）输入条：AI密钥/粘贴、验证后改显最新开奖、期数、模型、开始/停止。建好即隐藏，由页面布局决定显示。</summary>
        private void EnsureAiCaptureOnlyInputBar()
        {
            // Built at most once, and only in the capture-only UI with the stats scroll present;
            // later calls do nothing.
            if (_aiCaptureOnlyInputPanel != null || _statsScroll == null || !IsDynamicCaptureOnlyUi())
                return;

            // Parked off-screen and hidden until the page layout places it.
            _aiCaptureOnlyInputPanel = new Panel { Location = new Point(-4000, -4000), Size = new Size(1000, 28), BackColor = Color.White, Visible = false };
            _aiCaptureOnlyKeyLabel = new Label { Text = "AI密钥", AutoSize = true, Location = new Point(0, 7), Font = this.Font };
            _aiCaptureOnlyKeyBox = new TextBox { Location = new Point(52, 3), Width = 220, Font = this.Font, BorderStyle = BorderStyle.FixedSingle };
            _aiCaptureOnlyKeyBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Stops Enter from reaching the single-line box after validation starts.
                    e.SuppressKeyPress = true;
                    BeginAiCaptureOnlyKeyValidation(_aiCaptureOnlyKeyBox.Text);
                }
            };
            _aiCaptureOnlyKeyBox.Leave += delegate
            {
                // Validates on leave only if the key is not yet verified, the paste button is
                // enabled and the text is not blank.
                if (!_smartAiKeyVerified && _aiCaptureOnlyPasteBtn.Enabled && (_aiCaptureOnlyKeyBox.Text ?? "").Trim().Length > 0)
                    BeginAiCaptureOnlyKeyValidation(_aiCaptureOnlyKeyBox.Text);
            };
            _aiCaptureOnlyPasteBtn = new Button { Text = "粘贴", Size = new Size(StatsSmartAiPasteBtnWidth, 24), Location = new Point(278, 2), Font = this.Font };
            _aiCaptureOnlyPasteBtn.Click += delegate { PasteAiCaptureOnlyApiKey(); };
            _aiCaptureOnlyKeyVerifiedLabel = new Label { Text = "已验证", AutoSize = true, Location = new Point(344, 7), Font = this.Font, ForeColor = Color.FromArgb(0, 120, 60), Visible = false };

            _aiCaptureOnlyLatestDrawPanel = new Panel { Location = new Point(0, 1), Size = new Size(338, 26), BackColor = Color.FromArgb(232, 242, 255), Cursor = Cursors.Hand, Visible = false };
            _aiCaptureOnlyLatestDrawNumberLabel = new Label { AutoSize = false, Location = new Point(2, 5), Size = new Size(108, 18), Font = this.Font, ForeColor = Color.FromArgb(0, 70, 160), Text = "" };
            _aiCaptureOnlyLatestDrawBallsPanel = new Panel { Location = new Point(112, 2), Size = new Size(224, 22), BackColor = _aiCaptureOnlyLatestDrawPanel.BackColor };
            _aiCaptureOnlyLatestBallFont = new Font(this.Font.FontFamily, 8f, FontStyle.Bold);
            // Each ball is 20 px wide at a 22 px pitch (x = i*22+1), so ten balls end at 219,
            // inside the 224 px panel. Negative slots are left empty.
            _aiCaptureOnlyLatestDrawBallsPanel.Paint += delegate(object sender, PaintEventArgs e)
            {
                for (int i = 0; i < _aiCaptureOnlyLatestBalls.Length; i++)
                {
                    if (_aiCaptureOnlyLatestBalls[i] >= 0)
                        DrawColoredBall(e.Graphics, new Rectangle(i * 22 + 1, 1, 20, 20), _aiCaptureOnlyLatestBalls[i], _aiCaptureOnlyLatestBallFont);
                }
            };
            // Click does not bubble up from child controls, so each part gets its own handler, and
            // a click anywhere reopens the key editor.
            _aiCaptureOnlyLatestDrawPanel.Click += delegate { ShowAiCaptureOnlyKeyEditor(); };
            _aiCaptureOnlyLatestDrawNumberLabel.Click += delegate { ShowAiCaptureOnlyKeyEditor(); };
            _aiCaptureOnlyLatestDrawBallsPanel.Click += delegate { ShowAiCaptureOnlyKeyEditor(); };
            _aiCaptureOnlyLatestDrawPanel.Controls.Add(_aiCaptureOnlyLatestDrawNumberLabel);
            _aiCaptureOnlyLatestDrawPanel.Controls.Add(_aiCaptureOnlyLatestDrawBallsPanel);

            _aiCaptureOnlyIssueLabel = new Label { Text = "期数", AutoSize = true, Location = new Point(394, 7), Font = this.Font };
            _aiCaptureOnlyIssueBox = new TextBox { Location = new Point(426, 3), Width = 40, Font = this.Font, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center };
            _aiCaptureOnlyIssueBox.TextChanged += delegate
            {
                if (_appSettings != null)
                    _appSettings.AiCaptureIssue = string.IsNullOrWhiteSpace(_aiCaptureOnlyIssueBox.Text) ? "40" : _aiCaptureOnlyIssueBox.Text.Trim();
                SyncAiCaptureOnlyPeriodHint();
            };
            _aiCaptureOnlyModelLabel = new Label { Text = "模型", AutoSize = true, Location = new Point(474, 7), Font = this.Font };
            _aiCaptureOnlyModelCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(506, 2), Size = new Size(136, 24), Font = this.Font };
            _aiCaptureOnlyModelCombo.Items.AddRange(SmartAiClient.CaptureOnlyModelLabels);
            _aiCaptureOnlyModelCombo.SelectedIndexChanged += delegate
            {
                int idx = _aiCaptureOnlyModelCombo.SelectedIndex;
                // Skips selections set by code from settings, and the -1 of an empty selection.
                if (_aiCaptureOnlyModelComboInternalChange || _appSettings == null || idx < 0)
                    return;
                // The provider and id arrays are read with the combo's index, so they must stay in
                // the same order and length as CaptureOnlyModelLabels.
                _appSettings.SmartAiProvider = SmartAiClient.CaptureOnlyModelProviders[idx];
                _appSettings.SmartAiModel = SmartAiClient.CaptureOnlyModelIds[idx];
            };
            _aiCaptureOnlyStartStopBtn = new Button { Text = "开始", Size = new Size(60, 24), Location = new Point(650, 2), Font = this.Font, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
            _aiCaptureOnlyStartStopBtn.FlatAppearance.BorderSize = 0;
            _aiCaptureOnlyStartStopBtn.Click += delegate
            {
                if (_aiCaptureOnlyPredictRunning)
                    StopAiCaptureOnlyPredict();
                else
                    StartAiCaptureOnlyPredict();
            };
            _aiCaptureOnlySharedCodesLabel = new Label { AutoSize = true, Location = new Point(716, 7), Font = this.Font, ForeColor = Color.FromArgb(80, 85, 95) };

            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyKeyLabel);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyKeyBox);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyLatestDrawPanel);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyPasteBtn);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyKeyVerifiedLabel);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyIssueLabel);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyIssueBox);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyModelLabel);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyModelCombo);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlyStartStopBtn);
            _aiCaptureOnlyInputPanel.Controls.Add(_aiCaptureOnlySharedCodesLabel);
            _statsScroll.Controls.Add(_aiCaptureOnlyInputPanel);
            SyncAiCaptureOnlyStartStopButton();
        }

        /// <summary>第1名…第10名 的本轮AI号码。</summary>
        private void EnsureAiCaptureOnlyPositionPanel()
        {
            if (_aiCaptureOnlyPosPanel != null || _statsScroll == null)
                return;

            // Ten 90 px columns give 900, plus 2 for the border.
            _aiCaptureOnlyPosPanel = new Panel { Location = new Point(-4000, -4000), Size = new Size(10 * 90 + 2, 54), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Visible = false };
            _aiCaptureOnlyPosTitleLabels = new Label[10];
            _aiCaptureOnlyPosValueLabels = new Label[10];
            Font valueFont = new Font(this.Font.FontFamily, 11f, FontStyle.Bold);
            for (int i = 0; i < 10; i++)
            {
                _aiCaptureOnlyPosTitleLabels[i] = new Label { Text = "第" + (i + 1) + "名", AutoSize = false, Location = new Point(i * 90, 3), Size = new Size(90, 18), TextAlign = ContentAlignment.MiddleCenter, Font = this.Font, ForeColor = Color.FromArgb(80, 85, 95) };
                _aiCaptureOnlyPosValueLabels[i] = new Label { Text = "--", AutoSize = false, Location = new Point(i * 90, 23), Size = new Size(90, 26), TextAlign = ContentAlignment.MiddleCenter, Font = valueFont, ForeColor = Color.FromArgb(0, 70, 160) };
                _aiCaptureOnlyPosPanel.Controls.Add(_aiCaptureOnlyPosTitleLabels[i]);
                _aiCaptureOnlyPosPanel.Controls.Add(_aiCaptureOnlyPosValueLabels[i]);
            }
            _statsScroll.Controls.Add(_aiCaptureOnlyPosPanel);
        }

        private void SyncAiCaptureOnlyInputBarFromSettings()
        {
            if (_aiCaptureOnlyInputPanel == null || _appSettings == null)
                return;
            string key = _appSettings.SmartAiApiKey ?? "";
            // Left alone while focused, so a sync does not overwrite a key being typed.
            if (!_aiCaptureOnlyKeyBox.Focused && _aiCaptureOnlyKeyBox.Text != key)
                _aiCaptureOnlyKeyBox.Text = key;
            string issue = string.IsNullOrWhiteSpace(_appSettings.AiCaptureIssue) ? "40" : _appSettings.AiCaptureIssue;
            // Setting Text raises TextChanged, which writes back to settings; the inequality check
            // avoids that when nothing changed.
            if (_aiCaptureOnlyIssueBox.Text != issue)
                _aiCaptureOnlyIssueBox.Text = issue;
            // The flag keeps SelectedIndexChanged from writing back to settings. finally clears it
            // even if the assignment throws.
            _aiCaptureOnlyModelComboInternalChange = true;
            try
            {
                _aiCaptureOnlyModelCombo.SelectedIndex = SmartAiClient.IndexOfCaptureOnlyModel(_appSettings.SmartAiProvider, _appSettings.SmartAiModel);
            }
            finally
            {
                _aiCaptureOnlyModelComboInternalChange = false;
            }
            bool verified = _smartAiKeyVerified;
            // The key input and the latest-draw panel share one slot; verification decides which
            // one shows.
            _aiCaptureOnlyKeyLabel.Visible = !verified;
            _aiCaptureOnlyKeyBox.Visible = !verified;
            _aiCaptureOnlyPasteBtn.Visible = !verified;
            _aiCaptureOnlyKeyVerifiedLabel.Visible = verified;
            _aiCaptureOnlyLatestDrawPanel.Visible = verified;
            SyncAiCaptureOnlyPeriodHint();
        }

        /// <summary>验证成功后原密钥位置显示「最新期号 + 开奖号码」。</summary>
        private void SyncAiCaptureOnlyLatestDraw()
        {
            List<DrawRecord> records = GetStatsQueryRecords();
            // Index 0 of the query records is treated as the latest draw; no records gives "no
            // draw yet" and all slots empty.
            DrawRecord latest = records != null && records.Count > 0 ? records[0] : null;
            ProfileConfig profile = CurrentProfile();
            string lotteryCode = profile != null ? profile.LotteryCode : "";
            _aiCaptureOnlyLatestDrawNumber = latest != null ? (latest.DrawNumber ?? "") : "";
            // Slots beyond the record's numbers are set to -1, which the painter skips.
            for (int i = 0; i < _aiCaptureOnlyLatestBalls.Length; i++)
                _aiCaptureOnlyLatestBalls[i] = latest != null && i < latest.Numbers.Count
                    ? StatsAnalysis.ParseRecordBallNumber(latest.Numbers[i], lotteryCode)
                    : -1;
            // The draw data is refreshed even before the panel exists, so the painter has current
            // values.
            if (_aiCaptureOnlyLatestDrawPanel == null)
                return;
            _aiCaptureOnlyLatestDrawNumberLabel.Text = _aiCaptureOnlyLatestDrawNumber.Length == 0 ? "暂无开奖" : _aiCaptureOnlyLatestDrawNumber + "期";
            _aiCaptureOnlyLatestDrawPanel.Visible = _smartAiKeyVerified;
            _aiCaptureOnlyLatestDrawBallsPanel.Invalidate();
        }

        private void SyncAiCaptureOnlyStartStopButton()
        {
            if (_aiCaptureOnlyStartStopBtn == null)
                return;
            _aiCaptureOnlyStartStopBtn.Text = _aiCaptureOnlyPredictRunning ? "停止" : "开始";
            _aiCaptureOnlyStartStopBtn.BackColor = _aiCaptureOnlyPredictRunning ? Color.FromArgb(200, 60, 50) : StatsFunctionQueryTabSaveBackColor;
        }

        /// <summary>输入条右侧状态：未开始 / 推演中 n/10，附「按近N期推算下一期 · 码M」。</summary>
        private void SyncAiCaptureOnlySharedCodesLabel()
        {
            if (_aiCaptureOnlySharedCodesLabel == null)
                return;
            // For example, with 40 periods and 5 codes: "按近40期推算下一期 · 码5".
            string hint = "按近" + GetAiCapturePeriodCount() + "期推算下一期 · 码" + GetSmartNumberCodeCount();
            if (!_aiCaptureOnlyPredictRunning)
            {
                _aiCaptureOnlySharedCodesLabel.Text = "未开始 · " + hint;
                return;
            }
            int ready = 0;
            // Counts positions 1 to 10 that already have a non-empty prediction; seven ready shows
            // "AI 7/10 · …".
            for (int pos = 1; pos <= 10; pos++)
            {
                if (TryGetAiCaptureOnlyPredictBalls(pos, out List<int> balls) && balls != null && balls.Count > 0)
                    ready++;
            }
            _aiCaptureOnlySharedCodesLabel.Text = "AI " + ready + "/10" + " · " + hint;
        }

        private void SyncAiCaptureOnlyPeriodHint()
        {
            SyncAiCaptureOnlySharedCodesLabel();
        }

        /// <summary>位置面板取各名次底部行的号码（抓码模式下已排序框与隐藏框都填入AI号码）。</summary>
        private void SyncAiCaptureOnlyPositionResults(StatsSectionUi section)
        {
            if (_aiCaptureOnlyPosValueLabels == null || section == null)
                return;
            for (int i = 0; i < 10; i++)
            {
                string codes = "";
                foreach (StatsRowUi row in section.Rows)
                {
                    // Only Function rows of the second grid at this row index count. The loop does
                    // not break, so the last match wins.
                    if (row.Mode != StatsRowMode.Function || row.Grid != section.SecondGrid || row.RowIndex != i)
                        continue;
                    // The sorted box comes first; the hidden box is used only when it is empty.
                    codes = row.SortedNumbersBox != null ? (row.SortedNumbersBox.Text ?? "").Trim() : "";
                    if (codes.Length == 0 && row.HiddenNumbersBox != null)
                        codes = (row.HiddenNumbersBox.Text ?? "").Trim();
                }
                _aiCaptureOnlyPosValueLabels[i].Text = codes.Length > 0 ? codes : "--";
            }
            SyncAiCaptureOnlySharedCodesLabel();
        }

        private void ShowAiCaptureOnlyKeyEditor()
        {
            if (_aiCaptureOnlyKeyBox == null)
                return;
            // Clearing the flag lets leaving the box trigger validation again.
            _smartAiKeyVerified = false;
            if (_appSettings != null && !string.IsNullOrEmpty(_appSettings.SmartAiApiKey))
                _aiCaptureOnlyKeyBox.Text = _appSettings.SmartAiApiKey;
            _aiCaptureOnlyKeyLabel.Visible = true;
            _aiCaptureOnlyKeyBox.Visible = true;
            _aiCaptureOnlyPasteBtn.Text = "粘贴";
            _aiCaptureOnlyPasteBtn.Visible = true;
            _aiCaptureOnlyKeyVerifiedLabel.Visible = false;
            _aiCaptureOnlyLatestDrawPanel.Visible = false;
            _aiCaptureOnlyKeyBox.Focus();
            _aiCaptureOnlyKeyBox.SelectAll();
        }

        private void HideAiCaptureOnlyKeyEditor()
        {
            if (_aiCaptureOnlyKeyBox == null)
                return;
            _aiCaptureOnlyKeyLabel.Visible = false;
            _aiCaptureOnlyKeyBox.Visible = false;
            _aiCaptureOnlyPasteBtn.Visible = false;
            _aiCaptureOnlyKeyVerifiedLabel.Visible = true;
            // Does not change the verified flag, so the latest-draw panel stays hidden unless the
            // key was verified.
            SyncAiCaptureOnlyLatestDraw();
        }
    }
}
