/*
 * Picks and displays the deduction scheme (a tab index) that feeds the smart-number rows, under
 * one of two rule plans kept in _appSettings. Plan 0 (the A button) uses one global scheme: it can
 * switch automatically to the scheme with the fewest round-3 misses, and it is backed by a server
 * prediction fetched on the thread pool. Plan 1 (the B button) uses a per-position scheme held in
 * _smartNumberPlanBState and saved through _smartNumberPlanBStore. The settings for scheme index,
 * code count, switch minutes, miss-switch count and rule plan are the shared state, and the Sync
 * methods copy them back into tab buttons, labels and text boxes. A typical selection writes the
 * setting, drops the cached prediction, restyles the tabs, queues a fetch and refreshes the
 * second-grid function rows.
 */
using System;  
using System.Collections.Generic;  
using System.Drawing;  
using System.Linq;  
using System.Media;
using System.Windows.Forms;  
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;  
  
namespace LotteryMonitor  
{  
    public sealed partial class MainForm : Form  
    {
        /// <summary>
        /// Scores every scheme tab at one position over a recent window and returns the
        /// highest-scoring index, skipping excludeSchemeIndex. Tabs below
        /// SchemeArena.AllSchemes.Length are scored by the arena. Later tabs are treated as dynamic
        /// pool entries and scored by weighted window hits.
        /// </summary>
        private int PickBestSmartNumberPlanBScheme(List<DrawRecord> records, int position, string lotteryCode, int excludeSchemeIndex = -1)
        {
            // With fewer than two records no period can be evaluated, so the globally selected tab
            // is returned.
            if (records == null || records.Count < 2)
            {
                return GetSmartNumberDeductionTabIndex();
            }

            // The window is the AI capture period count in the capture-only UI, otherwise the
            // dynamic eval setting, capped at records.Count - 1 and floored at 1. For example, 30
            // requested with 12 records gives 11, and 0 requested gives 1.
            int eval = Math.Max(1, Math.Min(IsDynamicCaptureOnlyUi() ? GetAiCapturePeriodCount() : GetDynamicSchemeEvalPeriods(), records.Count - 1));
            int best = 0;
            int bestScore = int.MinValue;
            // Built once and reused for every arena scheme scored in the loop.
            var ctx = BuildSmartNumberArenaContext();
            for (int i = 0; i < SmartNumberDeductionTabCount; i++)
            {
                if (i == excludeSchemeIndex)
                {
                    continue;
                }

                int score;
                if (i < SchemeArena.AllSchemes.Length)
                {
                    score = SchemeArena.ScoreSchemeAtPosition(
                        records,
                        position,
                        lotteryCode,
                        SchemeArena.AllSchemes[i],
                        ctx,
                        eval);
                }
                else
                {
                    // Tabs past the arena schemes map to pool slots. If AllSchemes had 10 entries,
                    // tab 12 would be poolIndex 2.
                    int poolIndex = i - SchemeArena.AllSchemes.Length;
                    int[] before = GetDynamicBeforeSettings();
                    int[] after = GetDynamicAfterSettings();
                    int resolvedBefore;
                    int resolvedAfter;
                    // Resolves this pool slot's before/after window from the current dynamic
                    // settings, read again on each iteration.
                    StatsAnalysis.GetDynamicSchemeWindow(poolIndex, before, after, out resolvedBefore, out resolvedAfter);
                    score = StatsAnalysis.CountDynamicSchemeHitsWeighted(
                        records,
                        position,
                        resolvedBefore,
                        resolvedAfter,
                        eval,
                        loop: true,
                        lotteryCode: lotteryCode);
                }

                // Only a strictly greater score replaces the leader, so on a tie the lower tab
                // index wins.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            // bestScore stays at int.MinValue only when every tab was skipped or scored
            // int.MinValue. In that case the code takes the tab after the excluded one, wrapping;
            // with a tab count of 18, excluding 17 yields 0. With no exclusion it takes the global
            // tab.
            if (bestScore == int.MinValue)
            {
                return excludeSchemeIndex >= 0
                    ? Math.Max(0, (excludeSchemeIndex + 1) % SmartNumberDeductionTabCount)
                    : GetSmartNumberDeductionTabIndex();
            }

            return best;
        }

        /// <summary>
        /// Persists plan-B state. It does nothing in the capture-only UI or before any state has
        /// been loaded.
        /// </summary>
        private void SaveSmartNumberPlanBState()
        {
            if (IsDynamicCaptureOnlyUi())
            {
                return;
            }

            if (_smartNumberPlanBState == null)
            {
                return;
            }

            _smartNumberPlanBStore.Save(_smartNumberPlanBState);
        }

        /// <summary>
        /// Resolves the scheme for a 1-based position from 1 to 10 under plan B, falling back to
        /// the global tab when the state is missing or the position is out of range.
        /// </summary>
        private int GetSmartNumberPlanBEffectiveScheme(int position)
        {
            if (_smartNumberPlanBState == null || position < 1 || position > 10)
            {
                return GetSmartNumberDeductionTabIndex();
            }

            // ActiveSchemeIndexes is 0-based, so position 1 reads slot 0.
            int scheme = _smartNumberPlanBState.ActiveSchemeIndexes[position - 1];
            // A negative or out-of-range slot is an inactive position (the active count only
            // counts non-negative slots), so the base scheme, clamped to 0..17, is used.
            if (scheme < 0 || scheme >= SmartNumberDeductionTabCount)
            {
                return Math.Max(0, Math.Min(17, _smartNumberPlanBState.BaseSchemeIndex));
            }

            return scheme;
        }

        /// <summary>
        /// Number of positions with a non-negative active scheme. It is shown as "n/10" in the
        /// current-scheme label.
        /// </summary>
        private int GetSmartNumberPlanBActiveCount()
        {
            if (_smartNumberPlanBState?.ActiveSchemeIndexes == null)
            {
                return 0;
            }

            return _smartNumberPlanBState.ActiveSchemeIndexes.Count(value => value >= 0);
        }

        /// <summary>
        /// Commits a rule plan, seeds plan-B state when entering plan 1, and refreshes the buttons,
        /// the rows and the saved settings.
        /// </summary>
        private void SelectSmartNumberRulePlan(StatsSectionUi section, int plan)
        {
            plan = NormalizeSmartNumberRulePlan(plan);
            // Read before the setting is overwritten, so a switch into plan 1 can be told apart
            // from reselecting it.
            int prevPlan = GetSmartNumberRulePlan();
            // Clears the hover preview so the button sync below shows the committed plan rather
            // than a stale preview.
            _smartNumberPlanHoverPreview = -1;
            if (_appSettings != null)
            {
                _appSettings.SmartNumberRulePlan = plan;
            }

            if (plan == 1)
            {
                var records = GetStatsQueryRecords();
                string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
                var snap = EnsureSmartNumberPlanBState(records, lotteryCode);
                // Only on entry into plan 1 is the base scheme seeded from the current global tab
                // and saved. Reselecting plan 1 keeps the existing base.
                if (snap != null && prevPlan != 1)
                {
                    snap.BaseSchemeIndex = GetSmartNumberDeductionTabIndex();
                    SaveSmartNumberPlanBState();
                }
            }

            SyncSmartNumberRulePlanButtons(section);
            // Server predictions are only queued under plan A, so switching to plan 0 drops the
            // cache and queues a fetch for the current tab.
            if (plan == 0)
            {
                InvalidateSmartNumberServerPrediction();
                QueueSmartNumberServerPrediction(GetSmartNumberDeductionTabIndex());
            }
            RefreshSmartNumberRows(section);
            SaveSettings();
        }

        /// <summary>
        /// Styles both plan buttons for the committed plan, then lets a hovered, uncommitted plan
        /// override its own button's colors and the hint text. Ends by rebuilding the position
        /// strip.
        /// </summary>
        private void SyncSmartNumberRulePlanButtons(StatsSectionUi section)
        {
            if (section == null)
            {
                return;
            }

            int plan = GetSmartNumberRulePlan();
            int previewPlan = _smartNumberPlanHoverPreview >= 0
                ? NormalizeSmartNumberRulePlan(_smartNumberPlanHoverPreview)
                : -1;
            // Hovering the already-committed button counts as no preview, so the normal styling
            // and hint stay.
            bool isHover = previewPlan >= 0 && previewPlan != plan;
            ApplySmartNumberPlanButtonStyle(section.SmartNumberPlanABtn, plan == 0);
            ApplySmartNumberPlanButtonStyle(section.SmartNumberPlanBBtn, plan == 1);

            if (isHover)
            {
                // Preview colors are applied after the base styling, so they take precedence on
                // the hovered button.
                Button previewButton = previewPlan == 0
                    ? section.SmartNumberPlanABtn
                    : section.SmartNumberPlanBBtn;
                if (previewButton != null)
                {
                    previewButton.BackColor = StatsFunctionQueryTabHoverBackColor;
                    previewButton.ForeColor = StatsFunctionQueryTabActiveBackColor;
                }
            }

            if (section.SmartNumberIssueHint != null)
            {
                // While previewing, the hint describes the hovered plan's rule. Otherwise it
                // describes the committed plan's settings.
                if (isHover)
                {
                    section.SmartNumberIssueHint.Text = previewPlan == 0
                        ? "（方案A规则：服务端推演选近1小时第3轮没中最少；下方保持当前结果，点击才切换）"
                        : "（方案B规则：各位置连续未中N次后选18方案最佳，中奖后回原；下方保持当前结果，点击才切换）";
                }
                else
                {
                    section.SmartNumberIssueHint.Text = plan == 0
                        ? "（0=每期自动重选，30=选中后30分钟内不换；悬停看规则，点击切换）"
                        : "（连续未中N次后按位选优；中奖后回原；悬停看规则，点击切换）";
                }
            }

            if (section.SmartNumberCurrentSchemeLabel != null)
            {
                // Plan 1 shows how many of the ten positions have an active scheme. Plan 0 shows
                // the global scheme's label.
                if (plan == 1)
                {
                    section.SmartNumberCurrentSchemeLabel.Text = "方案B：按位选优 "
                        + GetSmartNumberPlanBActiveCount().ToString()
                        + "/10";
                }
                else
                {
                    section.SmartNumberCurrentSchemeLabel.Text = "当前方案："
                        + GetSmartNumberDeductionTabLabel(GetSmartNumberDeductionTabIndex());
                }
            }

            SyncSmartNumberPositionSchemeLabel(section);
        }

        /// <summary>
        /// Rebuilds the position strip with one bold label per scheme group, colored by scheme
        /// index.
        /// </summary>
        private void SyncSmartNumberPositionSchemeLabel(StatsSectionUi section)
        {
            var strip = section?.SmartNumberPositionSchemeStrip;
            if (strip == null)
            {
                return;
            }

            var segments = BuildSmartNumberPositionSchemeSummarySegments();
            // Layout is suspended so that removing and re-adding labels costs one layout pass,
            // done in ResumeLayout.
            strip.SuspendLayout();
            try
            {
                var oldLabels = new Control[strip.Controls.Count];
                strip.Controls.CopyTo(oldLabels, 0);
                var oldFont = oldLabels.Length > 0 ? oldLabels[0].Font : null; // 上次各标签共用的字体
                strip.Controls.Clear();
                foreach (var oldLabel in oldLabels)
                {
                    oldLabel.Dispose();
                }
                // Every label built below shares one Font instance. That font is taken from the
                // first old label and disposed only after all labels using it are gone.
                oldFont?.Dispose();
                var font = new Font(Font.FontFamily, 9.75f, FontStyle.Bold);
                for (int i = 0; i < segments.Count; i++)
                {
                    var seg = segments[i];
                    Color color = GetSmartNumberPositionSchemeColor(seg.Key);
                    // Labels sit 12 pixels apart, and the last one gets no right margin.
                    var label = new Label
                    {
                        AutoSize = true,
                        Margin = new Padding(0, 1, i < segments.Count - 1 ? 12 : 0, 0),
                        Padding = new Padding(0),
                        Text = seg.Value,
                        ForeColor = color,
                        BackColor = Color.FromArgb(250, 252, 255),
                        Font = font,
                        TextAlign = ContentAlignment.MiddleLeft
                    };
                    strip.Controls.Add(label);
                }
            }
            finally
            {
                strip.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Maps a scheme index to a palette color, cycling through the table. A fixed blue is used
        /// when the table is missing or empty.
        /// </summary>
        private static Color GetSmartNumberPositionSchemeColor(int schemeIndex)
        {
            if (SmartNumberPositionSchemeColors == null || SmartNumberPositionSchemeColors.Length == 0)
            {
                return Color.FromArgb(16, 110, 190);
            }

            // The C# remainder keeps the sign, so negative indices are shifted into range. With 5
            // colors, -1 % 5 is -1, which becomes 4.
            int index = schemeIndex % SmartNumberPositionSchemeColors.Length;
            if (index < 0)
            {
                index += SmartNumberPositionSchemeColors.Length;
            }

            return SmartNumberPositionSchemeColors[index];
        }

        /// <summary>
        /// Groups positions 1 to 10 by their effective scheme and returns one segment per scheme,
        /// ordered by scheme index, with text "label：positions". For example, positions 1, 3 and 7
        /// on scheme 2 and the rest on scheme 5 give two segments, with scheme 2 first.
        /// </summary>
        private List<KeyValuePair<int, string>> BuildSmartNumberPositionSchemeSummarySegments()
        {
            var groups = new Dictionary<int, List<int>>();
            if (GetSmartNumberRulePlan() == 1)
            {
                string lotteryCode = CurrentProfile()?.LotteryCode ?? "";
                // Plan-B state is reloaded for the current lottery only when a code is known.
                // Otherwise whatever state is loaded is used as-is.
                if (!string.IsNullOrWhiteSpace(lotteryCode))
                {
                    LoadSmartNumberPlanBState(lotteryCode);
                }

                for (int pos = 1; pos <= 10; pos++)
                {
                    int scheme = GetSmartNumberPlanBEffectiveScheme(pos);
                    List<int> positions;
                    if (!groups.TryGetValue(scheme, out positions))
                    {
                        positions = new List<int>();
                        groups[scheme] = positions;
                    }

                    positions.Add(pos);
                }
            }
            else
            {
                // Under plan 0 all ten positions share the global scheme, so there is exactly one
                // segment.
                int scheme = GetSmartNumberDeductionTabIndex();
                groups[scheme] = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            }

            var segments = new List<KeyValuePair<int, string>>();
            foreach (var item in groups.OrderBy(item => item.Key))
            {
                int schemeIndex = item.Key;
                // Indices outside the label table get a generic name built from the 1-based index.
                string schemeLabel = schemeIndex >= 0 && schemeIndex < SmartNumberDeductionTabLabels.Length
                    ? GetSmartNumberDeductionTabLabel(schemeIndex)
                    : "方案" + (schemeIndex + 1).ToString();
                segments.Add(new KeyValuePair<int, string>(schemeIndex, schemeLabel + "：" + string.Join("/", item.Value)));
            }

            return segments;
        }

        private static int GetSmartNumberPlanPanelX()
        {
            return 858;
        }

        /// <summary>
        /// Switches a plan button between active and inactive colors. The font is replaced at 9pt
        /// only when its boldness has to change, and the old font is disposed after the new one is
        /// assigned.
        /// </summary>
        private static void ApplySmartNumberPlanButtonStyle(Button button, bool active)
        {
            if (button == null)
            {
                return;
            }

            button.BackColor = active ? StatsFunctionQueryTabActiveBackColor : StatsFunctionQueryTabInactiveBackColor;
            button.ForeColor = active ? StatsFunctionQueryTabActiveForeColor : StatsFunctionQueryTabInactiveForeColor;
            button.FlatAppearance.BorderColor = active ? StatsFunctionQueryTabActiveBorderColor : StatsFunctionQueryTabInactiveBorderColor;
            var oldFont = button.Font;
            if (oldFont.Bold != active)
            {
                button.Font = new Font(oldFont.FontFamily, 9f, active ? FontStyle.Bold : FontStyle.Regular);
                oldFont.Dispose();
            }
        }

        /// <summary>
        /// Global scheme tab from settings, clamped to 0..17. It is 0 when settings are absent.
        /// </summary>
        private int GetSmartNumberDeductionTabIndex()
        {
            return Math.Max(0, Math.Min(17, _appSettings?.SmartNumberSchemeIndex ?? 0));
        }

        /// <summary>
        /// Tabs from 10 up to the tab count are pool tabs. Tabs below 10 form the first (dynamic)
        /// row.
        /// </summary>
        private static bool IsSmartNumberPoolTabIndex(int tabIndex)
        {
            return tabIndex >= 10 && tabIndex < SmartNumberDeductionTabCount;
        }

        /// <summary>
        /// Sets the global scheme tab. Out-of-range indices are ignored.
        /// </summary>
        private void SelectSmartNumberDeductionTab(StatsSectionUi section, int tabIndex, bool userInitiated = true)
        {
            if (tabIndex < 0 || tabIndex >= SmartNumberDeductionTabCount)
            {
                return;
            }

            if (_appSettings != null)
            {
                _appSettings.SmartNumberSchemeIndex = tabIndex;
            }

            // Outside plan A, the chosen tab also becomes the plan-B base scheme, and the state is
            // saved.
            if (!IsSmartNumberPlanA())
            {
                var snapshot = EnsureSmartNumberPlanBState(
                    GetStatsQueryRecords(),
                    CurrentProfile()?.LotteryCode ?? "");
                if (snapshot != null)
                {
                    snapshot.BaseSchemeIndex = tabIndex;
                    SaveSmartNumberPlanBState();
                }
            }

            // A manual choice restarts the auto-switch hold, so ShouldRefreshSmartNumberAutoScheme
            // will not override it until the switch-minutes window passes.
            if (userInitiated)
            {
                _smartNumberLastAutoSwitchUtc = DateTime.UtcNow;
            }

            // Invalidating first clears the cached and pending keys and bumps the generation. The
            // queue call below therefore starts a fresh fetch, and any in-flight result for the
            // old tab is discarded.
            InvalidateSmartNumberServerPrediction();
            SyncSmartNumberDeductionTabStyle(section);
            OnFunctionQueryModeChanged(section);
            QueueSmartNumberServerPrediction(tabIndex);
        }

        /// <summary>
        /// Restyles every scheme tab: it hides pool tabs that are not useful for the current code
        /// count, highlights the selected tab, sets each tab's text to its label plus its round-3
        /// miss count, sizes the tabs to fit, and then updates the labels and plan buttons.
        /// </summary>
        private void SyncSmartNumberDeductionTabStyle(StatsSectionUi section)
        {
            if (section?.SmartNumberSchemeTabHeaders == null)
            {
                return;
            }

            int selected = GetSmartNumberDeductionTabIndex();
            var useful = GetUsefulSmartNumberPoolTabIndices(GetSmartNumberCodeCount());
            // A selected pool tab that became redundant, for example any pool tab at code count 1,
            // is forced back to tab 9 in both the settings and this pass.
            if (selected >= 10 && !useful.Contains(selected))
            {
                if (_appSettings != null)
                {
                    _appSettings.SmartNumberSchemeIndex = 9;
                }

                selected = 9;
            }

            var dynamicRow = new List<Button>();
            var smartPoolRow = new List<Button>();
            for (int i = 0; i < section.SmartNumberSchemeTabHeaders.Length; i++)
            {
                var tab = section.SmartNumberSchemeTabHeaders[i];
                if (tab == null)
                {
                    continue;
                }

                if (i >= 10 && !useful.Contains(i))
                {
                    tab.Visible = false;
                    continue;
                }

                tab.Visible = true;

                bool active = i == selected;
                tab.BackColor = active ? StatsFunctionQueryTabActiveBackColor : StatsFunctionQueryTabInactiveBackColor;
                tab.ForeColor = active ? StatsFunctionQueryTabActiveForeColor : StatsFunctionQueryTabInactiveForeColor;
                tab.FlatAppearance.BorderColor = active ? StatsFunctionQueryTabActiveBorderColor : StatsFunctionQueryTabInactiveBorderColor;
                var font = tab.Font;
                if (font.Bold != active)
                {
                    tab.Font = new Font(font.FontFamily, 9f, active ? FontStyle.Bold : FontStyle.Regular);
                    font.Dispose();
                    // Re-read after replacement so the text measurement below uses the new font.
                    font = tab.Font;
                }

                string baseLabel = GetSmartNumberDeductionTabLabel(i);
                // The count defaults to 0 when the stats array is missing or shorter than the tab
                // list.
                int miss3 = _smartNumberRoundMiss3Counts != null && i < _smartNumberRoundMiss3Counts.Length
                    ? _smartNumberRoundMiss3Counts[i]
                    : 0;
                tab.Text = baseLabel + " " + miss3.ToString();
                // Tag keeps the plain label, without the count suffix.
                tab.Tag = baseLabel;
                int baseW = i < SmartNumberDeductionTabWidths.Length
                    ? SmartNumberDeductionTabWidths[i]
                    : 80;
                var textSize = TextRenderer.MeasureText(
                    tab.Text,
                    font,
                    new Size(int.MaxValue, 30),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The width is the configured base width, grown to the text plus 12 when needed. A
                // base of 80 with 95-pixel text gives 107.
                tab.Size = new Size(Math.Max(baseW, textSize.Width + 12), 30);
                if (i < 10)
                {
                    dynamicRow.Add(tab);
                }
                else
                {
                    smartPoolRow.Add(tab);
                }
            }

            int tabRowWidth = 816;
            // Each row is fitted separately to the same available width.
            FitSmartNumberTabRowWidths(dynamicRow, tabRowWidth);
            FitSmartNumberTabRowWidths(smartPoolRow, tabRowWidth);

            if (section.SmartNumberCurrentSchemeLabel != null)
            {
                if (GetSmartNumberRulePlan() == 1)
                {
                    section.SmartNumberCurrentSchemeLabel.Text = "方案B：按位选优 "
                        + GetSmartNumberPlanBActiveCount().ToString()
                        + "/10";
                }
                else
                {
                    string currentLabel = GetSmartNumberDeductionTabLabel(selected);
                    section.SmartNumberCurrentSchemeLabel.Text = "当前方案：" + currentLabel;
                }
            }

            SyncSmartNumberPositionSchemeLabel(section);
            SyncSmartNumberRulePlanButtons(section);
        }

        /// <summary>
        /// Shrinks a row of buttons in proportion when their total width exceeds availableWidth.
        /// Rows that already fit are left untouched.
        /// </summary>
        private static void FitSmartNumberTabRowWidths(List<Button> buttons, int availableWidth)
        {
            if (buttons == null || buttons.Count == 0 || availableWidth <= 0)
            {
                return;
            }

            int total = 0;
            for (int i = 0; i < buttons.Count; i++)
            {
                total += buttons[i].Width;
            }

            if (total <= availableWidth)
            {
                return;
            }

            // Each button except the last gets floor(width × scale), at least 40. The last button
            // takes whatever width remains, so rounding loss lands there. For example, three
            // 300-pixel buttons fitted into 816 get 272, 272 and 816 − 544 = 272.
            double scale = availableWidth / (double)total;
            int accum = 0;
            for (int i = 0; i < buttons.Count; i++)
            {
                int next = i == buttons.Count - 1
                    ? Math.Max(40, availableWidth - accum)
                    : Math.Max(40, (int)Math.Floor(buttons[i].Width * scale));
                buttons[i].Width = next;
                accum += next;
            }
        }

        /// <summary>
        /// Creates the stats timer once. A WinForms timer ticks on the UI thread every 30 seconds,
        /// and each tick refreshes the tab stats only while the position section exists and the
        /// query combo is on a smart-number mode.
        /// </summary>
        private void EnsureSmartNumberDeductionStatsTimer()
        {
            if (_smartNumberDeductionStatsTimer != null)
            {
                return;
            }

            _smartNumberDeductionStatsTimer = new System.Windows.Forms.Timer();
            _smartNumberDeductionStatsTimer.Interval = 30000;
            _smartNumberDeductionStatsTimer.Tick += (sender, e) =>
            {
                if (_positionSection != null
                    && IsSmartNumberQueryComboIndex(GetFunctionQueryComboIndex()))
                {
                    RefreshSmartNumberDeductionTabStats(_positionSection);
                }
            };
        }

        /// <summary>
        /// Ensures the timer exists first, so callers can start or stop it without creating it
        /// themselves.
        /// </summary>
        private void UpdateSmartNumberDeductionStatsTimer(bool enabled)
        {
            EnsureSmartNumberDeductionStatsTimer();
            if (enabled)
            {
                _smartNumberDeductionStatsTimer.Start();
            }
            else
            {
                _smartNumberDeductionStatsTimer.Stop();
            }
        }

        /// <summary>
        /// Clamps the code count to 1..8.
        /// </summary>
        private static int NormalizeSmartNumberCodeCount(int codeCount)
        {
            if (codeCount < 1)
            {
                return 1;
            }

            if (codeCount > 8)
            {
                return 8;
            }

            return codeCount;
        }

        /// <summary>
        /// Fits a pool window's before/after span into capacity = codeCount − 1. If before ≤ 0, all
        /// of the capacity goes after. If after ≤ 0, all of it goes before. Otherwise before is
        /// capped and after takes the remainder, so the after value only matters through its sign.
        /// </summary>
        private static void ScaleSchemePoolWindow(
            int before,
            int after,
            int codeCount,
            out int beforeOut,
            out int afterOut)
        {
            int capacity = Math.Max(0, NormalizeSmartNumberCodeCount(codeCount) - 1);
            if (capacity <= 0)
            {
                beforeOut = 0;
                afterOut = 0;
                return;
            }

            // Examples: before 3 and after 5 at code count 4 give capacity 3, so 3 before and 0
            // after. Before 2 and after 5 at code count 8 give 2 and 5. Code count 1 gives 0 and
            // 0.
            if (before <= 0)
            {
                beforeOut = 0;
                afterOut = capacity;
                return;
            }

            if (after <= 0)
            {
                beforeOut = capacity;
                afterOut = 0;
                return;
            }

            beforeOut = Math.Min(before, capacity);
            afterOut = capacity - beforeOut;
        }

        /// <summary>
        /// Returns the pool tabs worth showing for a code count. At 4 or more, all pool tabs are
        /// kept. At 1, none are kept, since the capacity is 0. At 2 or 3, only the first tab for
        /// each distinct scaled window survives.
        /// </summary>
        private HashSet<int> GetUsefulSmartNumberPoolTabIndices(int codeCount)
        {
            var result = new HashSet<int>();
            int n = NormalizeSmartNumberCodeCount(codeCount);
            if (n >= 4)
            {
                for (int i = 10; i < SmartNumberDeductionTabCount; i++)
                {
                    result.Add(i);
                }

                return result;
            }

            if (n <= 1)
            {
                return result;
            }

            var seen = new HashSet<string>();
            // The order decides which tab survives a duplicate window: tab 16 is checked first,
            // then 10 to 15, then 17. At code count 2 only the windows 0:1 and 1:0 exist, so at
            // most two pool tabs remain.
            var poolTabs = new List<int>
            {
                16,
                10,
                11,
                12,
                13,
                14,
                15,
                17
            };
            foreach (int tab in poolTabs)
            {
                int poolIndex = tab - 10;
                int before;
                int after;
                ScaleSchemePoolWindow(
                    SchemePoolWindowBefore[poolIndex],
                    SchemePoolWindowAfter[poolIndex],
                    n,
                    out before,
                    out after);
                string key = before + ":" + after;
                if (seen.Add(key))
                {
                    result.Add(tab);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a tab's display label, or an empty string for invalid indices. Pool tab labels
        /// are computed from the window scaled to the current code count plus the category, so they
        /// change when the code count changes.
        /// </summary>
        private string GetSmartNumberDeductionTabLabel(int index)
        {
            if (index < 0 || index >= SmartNumberDeductionTabLabels.Length)
            {
                return "";
            }

            if (index < 10)
            {
                return SmartNumberDeductionTabLabels[index];
            }

            int poolIndex = index - 10;
            int before;
            int after;
            ScaleSchemePoolWindow(
                SchemePoolWindowBefore[poolIndex],
                SchemePoolWindowAfter[poolIndex],
                GetSmartNumberCodeCount(),
                out before,
                out after);
            return "前" + before.ToString()
                + "后" + after.ToString()
                + "·" + SchemePoolWindowCategory[poolIndex];
        }

        private int GetSmartNumberCodeCount()
        {
            // Defaults to 8 when settings are absent.
            return NormalizeSmartNumberCodeCount(_appSettings?.SmartNumberCodeCount ?? 8);
        }

        /// <summary>
        /// Writes the normalized code count back into its box. It skips the write when the text
        /// already matches.
        /// </summary>
        private void SyncSmartNumberCodeCountBox()
        {
            if (_smartNumberCodeCountBox == null)
            {
                return;
            }
            string display = GetSmartNumberCodeCount().ToString();
            if (_smartNumberCodeCountBox.Text == display)
            {
                return;
            }
            // The flag makes OnSmartNumberCodeCountChanged ignore this programmatic edit. The
            // finally block clears the flag even if the assignment throws.
            _suppressSmartNumberCodeCountChanged = true;
            try
            {
                _smartNumberCodeCountBox.Text = display;
            }
            finally
            {
                _suppressSmartNumberCodeCountChanged = false;
            }
        }

        /// <summary>
        /// Reads the box, clamped to 1..8 and falling back to the current count, then stores the
        /// value, pushes it to the rows, refreshes the active page and saves.
        /// </summary>
        private void OnSmartNumberCodeCountChanged()
        {
            if (_suppressSmartNumberCodeCountChanged || _appSettings == null || _smartNumberCodeCountBox == null)
            {
                return;
            }

            int value = NormalizeSmartNumberCodeCount(
                ReadIssueText(_smartNumberCodeCountBox, GetSmartNumberCodeCount(), 1, 8));
            // Even when the value is unchanged, the rows and the capture hint are resynced, but
            // the settings are not saved.
            if (_appSettings.SmartNumberCodeCount == value)
            {
                ApplySmartNumberCodeCountToRows();
                SyncAiCaptureOnlyPeriodHint();
                return;
            }

            _appSettings.SmartNumberCodeCount = value;
            ApplySmartNumberCodeCountToRows();
            SyncAiCaptureOnlyPeriodHint();
            // In a smart-number mode only the second-grid rows are refreshed. On the capture-only
            // smart AI page all rows are updated instead.
            if (_positionSection?.FunctionQueryCombo != null
                && IsSmartNumberQueryComboIndex(_positionSection.FunctionQueryCombo.SelectedIndex))
            {
                RefreshSmartNumberRows(_positionSection);
            }
            else if (IsDynamicCaptureOnlySmartAiPage()
                     && _positionSection != null)
            {
                RefreshSmartAiRowsAfterCodeCountChange();
            }
            SaveSettings();
        }

        /// <summary>
        /// Copies the code count into every function row's hide-count box. This happens only in a
        /// smart-number mode, or in the capture-only UI on an AI-like mode.
        /// </summary>
        private void ApplySmartNumberCodeCountToRows()
        {
            if (_positionSection?.Rows == null || _positionSection.FunctionQueryCombo == null)
            {
                return;
            }

            int mode = _positionSection.FunctionQueryCombo.SelectedIndex;
            bool isSmartNumber = IsSmartNumberQueryComboIndex(mode);
            bool isAiCaptureFunction = IsDynamicCaptureOnlyUi()
                && IsSmartAiLikeQueryComboIndex(mode);
            if (!isSmartNumber && !isAiCaptureFunction)
            {
                return;
            }

            string countText = GetSmartNumberCodeCount().ToString();
            foreach (var row in _positionSection.Rows)
            {
                if (row.Mode != StatsRowMode.Function || row.HideCountBox == null)
                {
                    continue;
                }

                row.HideCountBox.Text = countText;
            }

            // In a smart-number mode the tabs are restyled too, because pool tab usefulness and
            // labels depend on the code count.
            if (isSmartNumber && _positionSection.SmartNumberSchemeTabHeaders != null)
            {
                SyncSmartNumberDeductionTabStyle(_positionSection);
            }
        }

        /// <summary>
        /// Updates every row inside one grid batch. The finally block ends the batch even if an
        /// update throws.
        /// </summary>
        private void RefreshSmartAiRowsAfterCodeCountChange()
        {
            if (_positionSection?.Rows == null)
            {
                return;
            }

            BeginStatsGridBatchUpdate();
            try
            {
                foreach (var row in _positionSection.Rows)
                {
                    UpdateStatsRow(row);
                }
            }
            finally
            {
                EndStatsGridBatchUpdate();
            }
        }

        /// <summary>
        /// Clamps switch minutes to 0..180.
        /// </summary>
        private static int NormalizeSmartNumberSwitchMinutes(int minutes)
        {
            if (minutes < 0)
            {
                return 0;
            }
            if (minutes > 180)
            {
                return 180;
            }
            return minutes;
        }

        /// <summary>
        /// Clamps the miss-switch count to 0..20.
        /// </summary>
        private static int NormalizeSmartNumberMissSwitchCount(int count)
        {
            if (count < 0)
            {
                return 0;
            }
            if (count > 20)
            {
                return 20;
            }
            return count;
        }

        private int GetSmartNumberMissSwitchCount()
        {
            // Defaults to 1 when settings are absent.
            return NormalizeSmartNumberMissSwitchCount(_appSettings?.SmartNumberMissSwitchCount ?? 1);
        }

        /// <summary>
        /// Returns the index of the smallest count, keeping the first index on ties, or -1 for a
        /// null or empty array. {4, 2, 7, 2} gives 1. An array of all int.MaxValue also gives -1,
        /// because nothing beats the initial bestCount.
        /// </summary>
        private static int FindMinRoundMiss3SchemeIndex(int[] counts)
        {
            if (counts == null || counts.Length == 0)
            {
                return -1;
            }

            int best = -1;
            int bestCount = int.MaxValue;
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] < bestCount)
                {
                    bestCount = counts[i];
                    best = i;
                }
                else if (counts[i] == bestCount && best >= 0 && i < best)
                {
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Decides whether plan A may auto-switch now. At 0 minutes it may on every call, and
        /// before any switch (DateTime.MinValue) it may at once. Otherwise the switch-minutes span
        /// must have elapsed; a 30-minute setting with the last switch 20 minutes ago returns
        /// false.
        /// </summary>
        private bool ShouldRefreshSmartNumberAutoScheme()
        {
            int minutes = NormalizeSmartNumberSwitchMinutes(_appSettings?.SmartNumberSwitchMinutes ?? 0);
            if (minutes <= 0)
            {
                return true;
            }

            if (_smartNumberLastAutoSwitchUtc == DateTime.MinValue)
            {
                return true;
            }

            return (DateTime.UtcNow - _smartNumberLastAutoSwitchUtc) >= TimeSpan.FromMinutes(minutes);
        }

        /// <summary>
        /// Plan A auto-switch: when the hold has expired, it moves to the scheme with the fewest
        /// round-3 misses.
        /// </summary>
        private void MaybeApplySmartNumberAutoScheme(StatsSectionUi section)
        {
            if (section == null || _smartNumberRoundMiss3Counts == null)
            {
                return;
            }

            if (!IsSmartNumberPlanA())
            {
                return;
            }

            if (!ShouldRefreshSmartNumberAutoScheme())
            {
                return;
            }

            int best = FindMinRoundMiss3SchemeIndex(_smartNumberRoundMiss3Counts);
            if (best < 0)
            {
                return;
            }

            int currentScheme = GetSmartNumberDeductionTabIndex();
            // If the best scheme is already selected, the hold restarts and the prediction is
            // dropped before the rows redraw, so no tab change happens.
            if (best == currentScheme)
            {
                _smartNumberLastAutoSwitchUtc = DateTime.UtcNow;
                InvalidateSmartNumberServerPrediction();
                RefreshSmartNumberRows(section);
                return;
            }

            // Passing false keeps SelectSmartNumberDeductionTab from stamping the time. The stamp
            // is set right after the switch instead.
            SelectSmartNumberDeductionTab(section, best, false);
            _smartNumberLastAutoSwitchUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Clears the cached prediction with its scheme/draw key and the pending-fetch key. It also
        /// bumps the generation so any fetch still in flight is ignored when it returns.
        /// </summary>
        private void InvalidateSmartNumberServerPrediction()
        {
            _smartNumberServerPrediction = null;
            _smartNumberPredictionSchemeIndex = -1;
            _smartNumberPredictionDraw = "";
            _smartNumberPredictionFetchSchemeIndex = -1;
            _smartNumberPredictionFetchDraw = "";
            _smartNumberPredictionFetchGen++;
        }

        /// <summary>
        /// Returns true only when a cached prediction matches this scheme and the latest draw
        /// number and has positions. A cache hit with no positions returns false without
        /// refetching; any miss queues a fetch and returns false.
        /// </summary>
        private bool EnsureSmartNumberServerPrediction(int schemeIndex)
        {
            if (_appSettings == null || schemeIndex < 0 || schemeIndex >= SmartNumberDeductionTabCount)
            {
                return false;
            }

            string drawNumber = GetLatestDrawNumber(GetStatsQueryRecords()) ?? "";
            if (_smartNumberServerPrediction != null
                && _smartNumberPredictionSchemeIndex == schemeIndex
                && string.Equals(_smartNumberPredictionDraw, drawNumber, StringComparison.Ordinal))
            {
                return _smartNumberServerPrediction.Positions.Count > 0;
            }

            QueueSmartNumberServerPrediction(schemeIndex);
            return false;
        }

        /// <summary>
        /// Starts a background fetch of the latest server prediction for a scheme, under plan A
        /// only. It does nothing when the cache already matches, or when a fetch for the same
        /// scheme and draw is still pending.
        /// </summary>
        private void QueueSmartNumberServerPrediction(int schemeIndex)
        {
            if (_appSettings == null || schemeIndex < 0 || schemeIndex >= SmartNumberDeductionTabCount)
            {
                return;
            }

            if (!IsSmartNumberPlanA())
            {
                return;
            }

            string drawNumber = GetLatestDrawNumber(GetStatsQueryRecords()) ?? "";
            if (_smartNumberServerPrediction != null
                && _smartNumberPredictionSchemeIndex == schemeIndex
                && string.Equals(_smartNumberPredictionDraw, drawNumber, StringComparison.Ordinal))
            {
                return;
            }

            if (_smartNumberPredictionFetchSchemeIndex == schemeIndex
                && string.Equals(_smartNumberPredictionFetchDraw, drawNumber, StringComparison.Ordinal))
            {
                return;
            }

            // Records the pending key so repeated calls for the same scheme and draw are not
            // queued twice.
            _smartNumberPredictionFetchSchemeIndex = schemeIndex;
            _smartNumberPredictionFetchDraw = drawNumber;
            // The captured generation is compared on return. Any later invalidate or queue changes
            // the field and makes this result stale.
            int fetchGen = ++_smartNumberPredictionFetchGen;
            // Local copies let the worker use the settings and scheme name as they were at queue
            // time.
            var settings = _appSettings;
            string schemeName = SmartNumberDeductionStats.SchemeNames[schemeIndex];

            ThreadPool.QueueUserWorkItem(_ =>
            {
                SmartNumberServerPrediction prediction;
                bool fetched = DeductionSchemesClient.TryFetchLatestPrediction(
                    settings,
                    schemeName,
                    out prediction);

                // The catch discards failures from BeginInvoke, which throws when the form no
                // longer has a window handle.
                try
                {
                    // The result is applied on the UI thread, which is the only place these fields
                    // are written after queueing.
                    BeginInvoke(new Action(() =>
                    {
                        if (fetchGen != _smartNumberPredictionFetchGen)
                        {
                            return;
                        }

                        // The pending key is cleared on success and failure alike, so a later call
                        // can retry the same scheme and draw.
                        _smartNumberPredictionFetchSchemeIndex = -1;
                        _smartNumberPredictionFetchDraw = "";

                        // A failed or empty fetch stores nothing, so the cached prediction keeps
                        // whatever value it had before.
                        if (!fetched || prediction == null || prediction.Positions.Count == 0)
                        {
                            return;
                        }

                        // Cached under the scheme and draw number that were current when the fetch
                        // was queued.
                        _smartNumberServerPrediction = prediction;
                        _smartNumberPredictionSchemeIndex = schemeIndex;
                        _smartNumberPredictionDraw = drawNumber;

                        // Redraws only if the view still shows a smart-number mode with this same
                        // scheme selected.
                        if (_positionSection != null
                            && IsSmartNumberQueryComboIndex(GetFunctionQueryComboIndex())
                            && GetSmartNumberDeductionTabIndex() == schemeIndex)
                        {
                            RefreshSmartNumberRows(_positionSection);
                        }
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Updates the function-mode rows on the second grid inside one batch, then syncs the AI
        /// capture position results after the batch ends.
        /// </summary>
        private void RefreshSmartNumberRows(StatsSectionUi section)
        {
            if (section == null)
            {
                return;
            }

            BeginStatsGridBatchUpdate();
            try
            {
                foreach (var row in section.Rows)
                {
                    if (row.Mode == StatsRowMode.Function && row.Grid == section.SecondGrid)
                    {
                        UpdateStatsRow(row);
                    }
                }
            }
            finally
            {
                EndStatsGridBatchUpdate();
            }

            SyncAiCaptureOnlyPositionResults(section);
        }

        /// <summary>
        /// Reads switch minutes, clamped to 0..180 with a default of 0. When the value changes it
        /// is stored, and the tab stats are refreshed.
        /// </summary>
        private void OnSmartNumberSwitchMinutesChanged(StatsSectionUi section)
        {
            if (_appSettings == null ||
                section?.SmartNumberIssueBox == null)
            {
                return;
            }

            int value = NormalizeSmartNumberSwitchMinutes(
                ReadIssueText(section.SmartNumberIssueBox, 0, 0, 180));
            if (_appSettings.SmartNumberSwitchMinutes == value)
            {
                return;
            }

            _appSettings.SmartNumberSwitchMinutes = value;
            // Resetting to MinValue makes ShouldRefreshSmartNumberAutoScheme return true on its
            // next check, so the new interval takes effect right away.
            _smartNumberLastAutoSwitchUtc = DateTime.MinValue;
            RefreshSmartNumberDeductionTabStats(section);
        }

        /// <summary>
        /// Reads the miss-switch count, clamped to 0..20 with a default of 1. When it changes it is
        /// stored and the settings are saved.
        /// </summary>
        private void OnSmartNumberMissSwitchCountChanged(StatsSectionUi section)
        {
            if (_appSettings == null ||
                section?.SmartNumberMissSwitchBox == null)
            {
                return;
            }

            int value = NormalizeSmartNumberMissSwitchCount(
                ReadIssueText(section.SmartNumberMissSwitchBox, 1, 0, 20));
            if (_appSettings.SmartNumberMissSwitchCount == value)
            {
                return;
            }

            _appSettings.SmartNumberMissSwitchCount = value;
            SaveSettings();
        }

        /// <summary>
        /// Writes the normalized switch minutes back into the box, but only when the text differs.
        /// </summary>
        private void SyncSmartNumberSwitchMinutesBox(StatsSectionUi section)
        {
            if (section?.SmartNumberIssueBox == null || _appSettings == null)
            {
                return;
            }

            string display = NormalizeSmartNumberSwitchMinutes(_appSettings.SmartNumberSwitchMinutes).ToString();
            if (section.SmartNumberIssueBox.Text != display)
            {
                section.SmartNumberIssueBox.Text = display;
            }
        }

        /// <summary>
        /// Writes the normalized miss-switch count back into its box, but only when the text
        /// differs.
        /// </summary>
        private void SyncSmartNumberMissSwitchBox(StatsSectionUi section)
        {
            if (section?.SmartNumberMissSwitchBox == null || _appSettings == null)
            {
                return;
            }

            string display = NormalizeSmartNumberMissSwitchCount(_appSettings.SmartNumberMissSwitchCount).ToString();
            if (section.SmartNumberMissSwitchBox.Text != display)
            {
                section.SmartNumberMissSwitchBox.Text = display;
            }
        }

        /// <summary>
        /// Resyncs both settings boxes in the issue area from the current settings.
        /// </summary>
        private void RefreshSmartNumberIssueBox(StatsSectionUi section)
        {
            SyncSmartNumberSwitchMinutesBox(section);
            SyncSmartNumberMissSwitchBox(section);
        }
   }
}
