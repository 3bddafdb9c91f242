/*
 * Drives the dynamic-review and bet-record parts of the position stats section. It fills the bet
 * record list from _betRecordStore, optionally narrowed to the draw selected in the dynamic review
 * list, exports records to CSV, and builds summary and detail text for decision records. It also
 * keeps the dynamic rule settings in _appSettings and the rule panel's controls in step: Sync
 * copies settings into the controls, Capture copies the controls back, and the change handlers
 * capture and then save. EnsureDynamicNumberSettings runs before any read of the before/after
 * arrays, so they are repaired before use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Timers;
using System.Diagnostics;
using System.Windows.Automation;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        private void RefreshBetRecordPanel()
        {
            var section = _positionSection;
            // Does nothing unless the panel exists and is visible and a store is loaded, so a
            // hidden panel never triggers a store query.
            if (section?.BetRecordPanel == null || !section.BetRecordPanel.Visible || _betRecordStore == null)
                return;

            var profile = CurrentProfile();
            var lottery = profile?.LotteryCode ?? "";
            string? drawFilter = null;
            // A selected decision row narrows the records to its draw; a row whose Tag is not a
            // DynamicDecisionRecord leaves the filter null, so the full list is shown.
            if (section.DynamicReviewListView != null && section.DynamicReviewListView.SelectedItems.Count > 0)
            {
                var sel = section.DynamicReviewListView.SelectedItems[0].Tag as DynamicDecisionRecord;
                drawFilter = sel?.DrawNumber;
            }

            // With a draw filter the limit is 20 records, without one it is 300; recentDays is 7
            // in both cases, and a null profile passes a null name.
            var records = _betRecordStore.LoadRecent(
                lottery,
                profile?.Name,
                drawFilter != null ? 20 : 300,
                drawFilter,
                recentDays: 7);
            BetRecordStore.SortForDisplay(records);

            if (section.BetRecordSummaryLabel != null)
            {
                // The round-miss summary is built for the whole lottery and ignores the draw
                // filter. When filtering, it gets a prefix such as "期X · 5条位置记录 · " followed by
                // the summary.
                var summary = _betRecordStore.BuildRoundMissSummary(lottery, 2000);
                if (!string.IsNullOrEmpty(drawFilter))
                    summary = "期" + drawFilter + " · " + records.Count + "条位置记录 · " + summary;
                section.BetRecordSummaryLabel.Text = summary;
            }

            var lv = section.BetRecordListView;
            if (lv == null)
                return;

            // BeginUpdate suppresses repainting while the list is rebuilt, and the paired
            // EndUpdate sits in finally so the list repaints even if a row throws.
            lv.BeginUpdate();
            try
            {
                lv.Items.Clear();
                for (int i = 0; i < records.Count; i++)
                {
                    var r = records[i];
                    // Null entries in the loaded list are skipped rather than shown as blank rows.
                    if (r == null) continue;
                    var item = new ListViewItem(r.DrawNumber ?? "");
                    item.SubItems.Add(BetPositionRecord.ToDisplayRank(r.Position).ToString());
                    item.SubItems.Add(r.EightCodes ?? "");
                    // A center ball of 0 or below is shown as "-".
                    item.SubItems.Add(r.CenterBall > 0 ? r.CenterBall.ToString() : "-");
                    item.SubItems.Add(BetPositionRecord.FormatActualBall(r.ActualBall));
                    item.SubItems.Add(r.Hit ? "中" : "未中");
                    item.SubItems.Add("第"+ r.Round +"轮");
                    // RoundAfter is clamped to at least 1, so a stored 0 displays as 第1轮.
                    item.SubItems.Add("第"+ Math.Max(1, r.RoundAfter) +"轮");
                    item.SubItems.Add(r.SchemeWindow ?? "-");
                    // The record is kept in Tag so later handlers can read it back from the row.
                    item.Tag = r;
                    // Hits are drawn in green and misses in amber.
                    item.ForeColor = r.Hit
                        ? Color.FromArgb(16, 128, 88)
                        : Color.FromArgb(180, 83, 9);
                    lv.Items.Add(item);
                }
            }
            finally
            {
                lv.EndUpdate();
            }
        }

        private void ExportBetRecordsCsv()
        {
            if (_betRecordStore == null) return;
            var profile = CurrentProfile();
            // With no profile, "UNKNOWN" is used both as the lottery code passed to the store and
            // in the suggested file name.
            var lottery = profile?.LotteryCode ?? "UNKNOWN";
            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = "CSV 文件 (*.csv)|*.csv";
                dlg.FileName = "bet_records_" + lottery + ".csv";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // ExportCsv returning false is reported as "no records to export", not as a
                    // write error.
                    if (_betRecordStore.ExportCsv(lottery, dlg.FileName, 7))
                        MessageBox.Show(this, "已导出至：\n" + dlg.FileName, "下注记录", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show(this, "暂无记录可导出", "下注记录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Fills the sticky-name and cycle columns of a decision row. If ListSticky is set, the
        /// name is the text before the first " ·" (for example "A · x" gives "A"). The cycle column
        /// then shows consecutive misses against SchemeListStick.ConsecutiveMissToReplace.
        /// Otherwise the name is "-" and the cycle column shows CycleCount/CycleMax, with "↻"
        /// appended when the cycle was reset, for example "3/5↻".
        /// </summary>
        private static void FormatDynamicReviewStickyColumns(DynamicDecisionRecord record, out string cycleText, out string stickyName)
        {
            if (!string.IsNullOrWhiteSpace(record.ListSticky))
            {
                int sep = record.ListSticky.IndexOf(" ·");
                // A separator at index 0 would give an empty name, so only sep > 0 truncates the
                // text.
                stickyName = sep > 0 ? record.ListSticky.Substring(0, sep) : record.ListSticky;
                cycleText = record.ListStickyConsecutiveMiss + "/" + SchemeListStick.ConsecutiveMissToReplace;
                return;
            }
            stickyName = "-";
            cycleText = record.CycleCount + "/" + record.CycleMax + (record.CycleReset ? "↻" : "");
        }

        /// <summary>
        /// Joins scheme numbers with "/" and prefixes each with "方". For example, {3,1,5} becomes
        /// "方3/方1/方5"; a null or empty order becomes "-".
        /// </summary>
        private static string FormatDynamicReviewSchemeOrder(int[]? order)
        {
            if (order == null || order.Length == 0) return "-";
            var sb = new StringBuilder();
            for (int i = 0; i < order.Length; i++)
            {
                if (i > 0) sb.Append('/');
                sb.Append("方").Append(order[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Summarises the loaded decision records on one line: total draws, average hits against a
        /// fixed "/10", full-hit draws, mapping resets, the arena with the best average hits, and
        /// an AI on/off comparison. An empty or null list returns a fixed hint instead.
        /// </summary>
        private string BuildDynamicReviewSummaryText(List<DynamicDecisionRecord> records)
        {
            if (records == null || records.Count == 0)
                return "近7天暂无决策记录 · 开奖推进后会写入 data/decision_history.jsonl";

            int n = records.Count;
            int sumHit = 0;
            int fullCount = 0;
            int resetCount = 0;
            int aiHit = 0, aiCount = 0, plainHit = 0, plainCount = 0;
            var arenaStats = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < n; i++)
            {
                var r = records[i];
                sumHit += r.HitCount;
                // A draw counts as full only when it tracked at least one position and hit all of
                // them, so TrackCount 0 never counts even with HitCount 0.
                if (r.HitCount >= r.TrackCount && r.TrackCount > 0) fullCount++;
                if (r.CycleReset) resetCount++;
                if (r.AiEnabled) { aiHit += r.HitCount; aiCount++; }
                else { plainHit += r.HitCount; plainCount++; }
                string arenaName = string.IsNullOrWhiteSpace(r.ArenaGlobal) ? "未知" : r.ArenaGlobal;
                // Arena names are grouped without regard to case, and blank names share the "未知"
                // bucket. Each bucket stores {total hits, draw count}.
                if (!arenaStats.TryGetValue(arenaName, out var hitsAndDraws)) { hitsAndDraws = arenaStats[arenaName] = new[] { 0, 0 }; }
                hitsAndDraws[0] += r.HitCount;
                hitsAndDraws[1]++;
            }

            // n is at least 1 here, because the empty case returned above.
            double avg = (double)sumHit / n;
            string bestMethod = "-";
            double bestAvg = -1;
            // Picks the arena with the highest average hits; on a tie the first one enumerated
            // wins, since only a strictly greater average replaces it. For example, arena A with
            // hits 6 and 8 averages 7, and B with 9 averages 9, so the result is "B(9)". With n ≥
            // 1 at least one bucket exists, so bestAvg never stays at -1.
            foreach (var kv in arenaStats)
            {
                if (kv.Value[1] <= 0) continue;
                double a = (double)kv.Value[0] / kv.Value[1];
                if (a > bestAvg) { bestAvg = a; bestMethod = kv.Key; }
            }

            var sb = new StringBuilder();
            sb.Append("近7天 ").Append(n).Append(" 期 · 均 ").Append(avg.ToString("0.##")).Append("/10");
            sb.Append(" · 全中 ").Append(fullCount).Append(" 期");
            sb.Append(" · 映射重选 ").Append(resetCount).Append(" 次");
            sb.Append(" · 竞技场均命中最高: ").Append(bestMethod).Append('(').Append(bestAvg.ToString("0.##")).Append(')');
            // The AI-on and AI-off averages are compared only when both groups have draws. With
            // only AI-on draws, just their count is shown, and with only AI-off draws the AI part
            // is omitted.
            if (aiCount > 0 && plainCount > 0)
            {
                sb.Append(" · AI开 ").Append(aiCount).Append("期均").Append(((double)aiHit / aiCount).ToString("0.##"));
                sb.Append(" vs 关 ").Append(plainCount).Append("期均").Append(((double)plainHit / plainCount).ToString("0.##"));
            }
            else if (aiCount > 0)
            {
                sb.Append(" · AI开 ").Append(aiCount).Append(" 期");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows one line of detail for the selected decision row, or a usage hint when nothing is
        /// selected.
        /// </summary>
        private void UpdateDynamicReviewDetailLabel(StatsSectionUi section)
        {
            if (section?.DynamicReviewDetailLabel == null || section.DynamicReviewListView == null)
                return;
            if (section.DynamicReviewListView.SelectedItems.Count == 0)
            {
                section.DynamicReviewDetailLabel.Text = "选中一行可查看：三档映射、竞技场来源、档位为何递进";
                return;
            }
            var r = section.DynamicReviewListView.SelectedItems[0].Tag as DynamicDecisionRecord;
            // A row without a decision record in Tag leaves the label's previous text unchanged.
            if (r == null)
                return;

            // The scheme brief is formatted with the current before/after settings and profile
            // lottery, not with values saved in the record.
            int[] before = GetDynamicBeforeSettings();
            int[] after = GetDynamicAfterSettings();
            var schemeBrief = FormatDynamicSchemeOrderBrief(r.SchemeOrder, before, after, r.HitCounts, CurrentProfile()?.LotteryCode ?? "");
            var sb = new StringBuilder();
            sb.Append("期").Append(r.DrawNumber).Append("  ").Append(r.HitCount).Append('/')
                .Append(Math.Max(1, r.TrackCount)).Append("中");
            sb.Append("  轮次 ").Append(r.CycleCount).Append('/').Append(r.CycleMax);
            if (r.CycleReset) sb.Append(" [映射重选]");
            sb.Append("  竞技场:").Append(string.IsNullOrWhiteSpace(r.ArenaGlobal) ? "-" : r.ArenaGlobal)
                .Append(" (").Append(r.ArenaScore).Append('/').Append(r.ArenaMaxScore).Append(')');
            sb.Append("  粘住:").Append(string.IsNullOrWhiteSpace(r.ListSticky) ? "-" : r.ListSticky);
            sb.Append("  AI:").Append(r.AiEnabled ? "开" : "关");
            sb.Append("  映射 ").Append(schemeBrief);
            if (!string.IsNullOrWhiteSpace(r.TierChanges))
                sb.Append("  档位 ").Append(r.TierChanges);
            section.DynamicReviewDetailLabel.Text = sb.ToString();
        }

        /// <summary>
        /// Opens analysis.html from _rootDir through the shell, so the system's default handler for
        /// .html files opens it. A missing file and any exception from Process.Start are both
        /// reported in a message box rather than thrown.
        /// </summary>
        private void OpenDynamicAnalysisHtml()
        {
            try
            {
                var path = Path.Combine(_rootDir, "analysis.html");
                if (!File.Exists(path))
                {
                    MessageBox.Show(this, "未找到 analysis.html\n路径: " + path, "网页分析", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开网页分析:\n" + ex.Message, "网页分析", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds eight lines, one for each scheme index 0–7, from the repaired before/after
        /// arrays. Ensure runs first so both arrays have the eight entries the loop indexes.
        /// </summary>
        private string BuildDynamicSchemePoolLabelText()
        {
            EnsureDynamicNumberSettings();
            int[] before = _appSettings.DynamicBefore;
            int[] after = _appSettings.DynamicAfter;
            var sb = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                if (i > 0) sb.AppendLine();
                sb.Append(StatsAnalysis.FormatDynamicSchemeWindowWithCategory(i, before, after));
            }
            return sb.ToString();
        }

        private void SetDynamicStatusText(string text, bool busy)
        {
            if (_positionSection?.DynamicStatusLabel != null)
            {
                var lbl = _positionSection.DynamicStatusLabel;
                // An empty or null status becomes "推演完成". Busy status is shown in blue and idle
                // status in green.
                lbl.Text = string.IsNullOrEmpty(text) ? "推演完成" : text;
                if (busy)
                {
                    lbl.ForeColor = Color.FromArgb(0, 100, 180);
                    lbl.BackColor = Color.FromArgb(230, 244, 255);
                }
                else
                {
                    lbl.ForeColor = Color.FromArgb(16, 128, 88);
                    lbl.BackColor = Color.FromArgb(232, 248, 238);
                }
                // Refresh repaints the label right away instead of waiting for the message loop,
                // so the status shows up during work done on the UI thread.
                lbl.Refresh();
            }
        }

        /// <summary>
        /// Repairs _appSettings in place. It creates the object if missing, replaces before/after
        /// arrays that are null or not exactly 8 long with the defaults, and clamps the eval and
        /// run periods to their min/max constants.
        /// </summary>
        private void EnsureDynamicNumberSettings()
        {
            if (_appSettings == null)
                _appSettings = new AppSettings();
            if (_appSettings.DynamicBefore == null || _appSettings.DynamicBefore.Length != 8)
                _appSettings.DynamicBefore = AppSettings.CreateDefaultDynamicBefore();
            if (_appSettings.DynamicAfter == null || _appSettings.DynamicAfter.Length != 8)
                _appSettings.DynamicAfter = AppSettings.CreateDefaultDynamicAfter();
            if (_appSettings.DynamicSchemeEvalPeriods < AppSettings.DynamicSchemeEvalPeriodsMin)
                _appSettings.DynamicSchemeEvalPeriods = AppSettings.DynamicSchemeEvalPeriodsMin;
            if (_appSettings.DynamicSchemeEvalPeriods > AppSettings.DynamicSchemeEvalPeriodsMax)
                _appSettings.DynamicSchemeEvalPeriods = AppSettings.DynamicSchemeEvalPeriodsMax;
            if (_appSettings.DynamicSchemeRunPeriods < AppSettings.DynamicSchemeRunPeriodsMin)
                _appSettings.DynamicSchemeRunPeriods = AppSettings.DynamicSchemeRunPeriodsMin;
            if (_appSettings.DynamicSchemeRunPeriods > AppSettings.DynamicSchemeRunPeriodsMax)
                _appSettings.DynamicSchemeRunPeriods = AppSettings.DynamicSchemeRunPeriodsMax;
            int[] defB = AppSettings.CreateDefaultDynamicBefore();
            int[] defA = AppSettings.CreateDefaultDynamicAfter();
            // Each before/after pair is clamped to 0–9, and any pair whose sum is not 7 is
            // replaced by the default pair for that index. For example, 3/4 is kept; 5/4 (sum 9)
            // falls back to the default; 12/-5 clamps to 9/0 (sum 9) and also falls back.
            for (int i = 0; i < 8; i++)
            {
                int b = Math.Max(0, Math.Min(9, _appSettings.DynamicBefore[i]));
                int a = Math.Max(0, Math.Min(9, _appSettings.DynamicAfter[i]));
                if (b + a != 7)
                {
                    b = defB[i];
                    a = defA[i];
                }
                _appSettings.DynamicBefore[i] = b;
                _appSettings.DynamicAfter[i] = a;
            }
        }

        /// <summary>
        /// Pushes settings into the rule panel's controls. Each control is written only when its
        /// value differs, so no CheckedChanged or ValueChanged event fires for an unchanged value
        /// and handlers that capture and save are not re-entered.
        /// </summary>
        private void SyncDynamicRulePanelFromSettings(StatsSectionUi section)
        {
            if (section == null) return;
            EnsureDynamicNumberSettings();
            if (section.DynamicSchemePoolLabel != null)
            {
                var poolText = BuildDynamicSchemePoolLabelText();
                if (section.DynamicSchemePoolLabel.Text != poolText)
                    section.DynamicSchemePoolLabel.Text = poolText;
            }
            if (section.DynamicContinueOnMissBox != null && section.DynamicContinueOnMissBox.Checked != _appSettings.DynamicContinueOnMiss)
                section.DynamicContinueOnMissBox.Checked = _appSettings.DynamicContinueOnMiss;
            if (section.DynamicContinueOnHitBox != null && section.DynamicContinueOnHitBox.Checked != _appSettings.DynamicContinueOnHit)
                section.DynamicContinueOnHitBox.Checked = _appSettings.DynamicContinueOnHit;
            if (section.DynamicResetOnTopTierMissBox != null && section.DynamicResetOnTopTierMissBox.Checked != _appSettings.DynamicResetOnTopTierMiss)
                section.DynamicResetOnTopTierMissBox.Checked = _appSettings.DynamicResetOnTopTierMiss;
            if (section.DynamicTierBoostBox != null && section.DynamicTierBoostBox.Checked != _appSettings.DynamicTierBoost)
                section.DynamicTierBoostBox.Checked = _appSettings.DynamicTierBoost;
            if (section.DynamicAiControlAllBox != null && section.DynamicAiControlAllBox.Checked != _appSettings.DynamicAiControlAll)
                section.DynamicAiControlAllBox.Checked = _appSettings.DynamicAiControlAll;
            if (section.DynamicArenaEnabledBox != null && section.DynamicArenaEnabledBox.Checked != _appSettings.DynamicArenaEnabled)
                section.DynamicArenaEnabledBox.Checked = _appSettings.DynamicArenaEnabled;
            if (section.DynamicListSchemeStickBox != null && section.DynamicListSchemeStickBox.Checked != _appSettings.DynamicListSchemeStickEnabled)
                section.DynamicListSchemeStickBox.Checked = _appSettings.DynamicListSchemeStickEnabled;
            if (section.DynamicEvalPeriodBox != null)
            {
                // The period is clamped to the AppSettings limits again before it is compared with
                // and assigned to the box.
                decimal v = Math.Max(AppSettings.DynamicSchemeEvalPeriodsMin, Math.Min(AppSettings.DynamicSchemeEvalPeriodsMax, _appSettings.DynamicSchemeEvalPeriods));
                if (section.DynamicEvalPeriodBox.Value != v)
                    section.DynamicEvalPeriodBox.Value = v;
            }
            if (section.DynamicRunPeriodBox != null)
            {
                decimal v = Math.Max(AppSettings.DynamicSchemeRunPeriodsMin, Math.Min(AppSettings.DynamicSchemeRunPeriodsMax, _appSettings.DynamicSchemeRunPeriods));
                if (section.DynamicRunPeriodBox.Value != v)
                    section.DynamicRunPeriodBox.Value = v;
            }
            SyncDynamicAiControlUi(section);
            if (section.DynamicAiRankBtn != null)
            {
                // The AI button reads "AI综合Top3" only when the arena is enabled and AI control-all
                // is on; otherwise it reads "AI微调8码".
                var txt = GetDynamicArenaEnabled() && _appSettings.DynamicAiControlAll ? "AI综合Top3" : "AI微调8码";
                if (section.DynamicAiRankBtn.Text != txt)
                    section.DynamicAiRankBtn.Text = txt;
            }
        }

        /// <summary>
        /// Copies the rule panel's controls into _appSettings without saving. It returns before
        /// _statsInputsReady is set, so values the controls hold during setup are not copied over
        /// loaded settings. The period boxes are cast to int, which drops any fractional part.
        /// </summary>
        private void CaptureDynamicRulePanelToSettings(StatsSectionUi section)
        {
            if (section == null || !_statsInputsReady) return;
            EnsureDynamicNumberSettings();
            if (section.DynamicEvalPeriodBox != null)
                _appSettings.DynamicSchemeEvalPeriods = (int)section.DynamicEvalPeriodBox.Value;
            if (section.DynamicRunPeriodBox != null)
                _appSettings.DynamicSchemeRunPeriods = (int)section.DynamicRunPeriodBox.Value;
            if (section.DynamicContinueOnMissBox != null)
                _appSettings.DynamicContinueOnMiss = section.DynamicContinueOnMissBox.Checked;
            if (section.DynamicContinueOnHitBox != null)
                _appSettings.DynamicContinueOnHit = section.DynamicContinueOnHitBox.Checked;
            if (section.DynamicResetOnTopTierMissBox != null)
                _appSettings.DynamicResetOnTopTierMiss = section.DynamicResetOnTopTierMissBox.Checked;
            if (section.DynamicTierBoostBox != null)
                _appSettings.DynamicTierBoost = section.DynamicTierBoostBox.Checked;
            if (section.DynamicAiControlAllBox != null)
                _appSettings.DynamicAiControlAll = section.DynamicAiControlAllBox.Checked;
            if (section.DynamicArenaEnabledBox != null)
                _appSettings.DynamicArenaEnabled = section.DynamicArenaEnabledBox.Checked;
            if (section.DynamicListSchemeStickBox != null)
                _appSettings.DynamicListSchemeStickEnabled = section.DynamicListSchemeStickBox.Checked;
        }

        /// <summary>
        /// A run-period change is captured and saved, then the scheme map label is redrawn from the
        /// shared order, hit counts and cycle count, and the feedback panel is refreshed.
        /// </summary>
        private void OnDynamicRunPeriodChanged(StatsSectionUi section)
        {
            CaptureDynamicRulePanelToSettings(section);
            SaveSettings();
            UpdateDynamicSchemeMapLabel(_dynamicSharedSchemeOrder, GetDynamicBeforeSettings(), GetDynamicAfterSettings(), _dynamicSharedHitCounts, _dynamicSharedCycleCount);
            RefreshDynamicFeedbackPanel();
        }

        /// <summary>
        /// An eval-period change is captured and saved, then the scheme arena ranking is rerun on
        /// the current stats query records before the feedback panel is refreshed.
        /// </summary>
        private void OnDynamicEvalPeriodChanged(StatsSectionUi section)
        {
            CaptureDynamicRulePanelToSettings(section);
            SaveSettings();
            var lottery = CurrentProfile()?.LotteryCode ?? "";
            RunSchemeArenaRank(GetStatsQueryRecords(), lottery, true);
            RefreshDynamicFeedbackPanel();
        }

        /// <summary>
        /// The continue and reset options only need capturing and saving; nothing is recomputed
        /// here.
        /// </summary>
        private void OnDynamicContinueOptionChanged(StatsSectionUi section)
        {
            CaptureDynamicRulePanelToSettings(section);
            SaveSettings();
        }

        /// <summary>
        /// Returns the settings array itself, not a copy, so a caller that writes to it changes
        /// _appSettings directly.
        /// </summary>
        private int[] GetDynamicBeforeSettings()
        {
            EnsureDynamicNumberSettings();
            return _appSettings.DynamicBefore;
        }

        private int[] GetDynamicAfterSettings()
        {
            EnsureDynamicNumberSettings();
            return _appSettings.DynamicAfter;
        }

        /// <summary>
        /// While the rule panel is visible, its checkbox is the source of truth even if it has not
        /// been captured yet; otherwise the saved setting is used. The following getters for the
        /// on-hit, top-tier-reset and tier-boost options follow the same rule.
        /// </summary>
        private bool GetDynamicContinueOnMiss()
        {
            EnsureDynamicNumberSettings();
            if (_positionSection?.DynamicContinueOnMissBox != null && _positionSection.DynamicRulePanel != null && _positionSection.DynamicRulePanel.Visible)
                return _positionSection.DynamicContinueOnMissBox.Checked;
            return _appSettings.DynamicContinueOnMiss;
        }

        private bool GetDynamicContinueOnHit()
        {
            EnsureDynamicNumberSettings();
            if (_positionSection?.DynamicContinueOnHitBox != null && _positionSection.DynamicRulePanel != null && _positionSection.DynamicRulePanel.Visible)
                return _positionSection.DynamicContinueOnHitBox.Checked;
            return _appSettings.DynamicContinueOnHit;
        }

        private bool GetDynamicResetOnTopTierMiss()
        {
            EnsureDynamicNumberSettings();
            if (_positionSection?.DynamicResetOnTopTierMissBox != null && _positionSection.DynamicRulePanel != null && _positionSection.DynamicRulePanel.Visible)
                return _positionSection.DynamicResetOnTopTierMissBox.Checked;
            return _appSettings.DynamicResetOnTopTierMiss;
        }

        private bool GetDynamicTierBoost()
        {
            EnsureDynamicNumberSettings();
            if (_positionSection?.DynamicTierBoostBox != null && _positionSection.DynamicRulePanel != null && _positionSection.DynamicRulePanel.Visible)
                return _positionSection.DynamicTierBoostBox.Checked;
            return _appSettings.DynamicTierBoost;
        }
    }
}
