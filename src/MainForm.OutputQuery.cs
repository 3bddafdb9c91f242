/*
 * Manages three floating output query windows that mirror rows of the main form's function-query
 * tabs, along with a modal rules help dialog and binding to an external window.
 * ShowOutputQueryPage creates or reuses each window, places them side by side on the primary
 * screen and sets its flag in _outputQueryFormsOpen; OutputQueryFormClosed clears that flag. Edits
 * raised inside a window act on the main form's source rows. The function-query combo is first
 * switched to the tab bound to that window in _outputQueryTabBindings, and a finally block
 * restores the previous tab. Tab bindings are persisted in _appSettings.OutputQueryWindowTabs and
 * resynced after the binding dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the short time label for a draw list entry. When the local draw time falls on
        /// today, only HH:mm:ss is shown; otherwise month-day plus hour-minute is shown, so a draw
        /// at 09:05:30 yesterday shows its MM-dd followed by 09:05. DateTime.MinValue is treated as
        /// "no local time", and the raw TimeText is returned instead. A null record or null text
        /// yields an empty string.
        /// </summary>
        private static string FormatListTime(DrawRecord r)
        {
            if (r == null) return "";
            if (r.DrawTimeLocal != DateTime.MinValue)
            {
                // Comparing Date with DateTime.Today makes local midnight the cutoff between the
                // two formats.
                return r.DrawTimeLocal.Date == DateTime.Today
                    ? r.DrawTimeLocal.ToString("HH:mm:ss")
                    : r.DrawTimeLocal.ToString("MM-dd HH:mm");
            }
            return r.TimeText ?? "";
        }

        /// <summary>
        /// Re-shows each output query window whose open flag is still set. It clears the owner and
        /// keeps the window in the taskbar so it does not follow another form's minimize or hide.
        /// It then restores the window from minimized and shows it if hidden. Slots flagged closed,
        /// null or disposed are skipped, so a window the user closed is not reopened here.
        /// </summary>
        private void EnsureOutputQueryFormsStayVisible()
        {
            for (int idx = 0; idx < 3; idx++)
            {
                if (!_outputQueryFormsOpen[idx]) continue;
                OutputQueryForm f = _outputQueryForms[idx];
                if (f == null || f.IsDisposed) continue;
                f.Owner = null;
                f.ShowInTaskbar = true;
                if (f.WindowState == FormWindowState.Minimized)
                    f.WindowState = FormWindowState.Normal;
                if (!f.Visible)
                    f.Show();
            }
        }

        /// <summary>
        /// Maps a tab display name to fixed help text for the rules dialog. In client B mode the
        /// two AI capture names and the two AI deduce names are intercepted before the switch and
        /// get the dedicated helper texts. Any other name, including null, goes through the switch,
        /// and unknown names fall to the default placeholder.
        /// </summary>
        private string GetSchemeRulesTextForTab(string tabName)
        {
            // A null name becomes empty, which reaches the default case.
            string name = tabName ?? "";
            if (UseClientBSchemeRules() && (name == "智能号码" || name == "AI智能"))
                return GetAiCaptureOnlyRulesText();
            if (UseClientBSchemeRules() && (name == "AI推演" || name == "智能AI"))
                return GetAiDeduceRulesText();
            // Reached for "AI推演" only outside client B mode, because the check above returns first
            // in that mode. Folding it into "智能AI" lets both names share one case, and this
            // rewrite cannot shadow the deduce text.
            if (name == "AI推演") name = "智能AI";
            switch (name)
            {
                // Each case only returns display text for the dialog body; nothing in this method
                // reads or changes any state.
                case "号码查询":
                    return "1. 每行输入查询号码与统计期数 N。\r\n\r\n"
                        + "2. 以跟随统计为主：当查询号码在某期任意位置开出时，统计各位置上其余号码出现的次数。\r\n\r\n"
                        + "3. 10 格按次数从高到低排列；左侧号码栏可切换同现/跟随等模式。\r\n\r\n"
                        + "4. 右侧显示排序号码与隐藏号码。";
                case "号码模式":
                    return "1. 竞技场「号码模式」沿用「号码查询」跟随统计规则。\r\n\r\n"
                        + "2. 各位置以该位置最新开奖号为查询号，在近 N 期历史中：当查询号在某期任意位置开出时，统计各位置上其余号码出现次数。\r\n\r\n"
                        + "3. 按次数从高到低取前 8 码作为该位置推演号码；默认 N=40 期。";
                case "位置查询":
                    return "1. 每行对应一个位置（第1名至第10名），可设统计期数 N。\r\n\r\n"
                        + "2. 统计该位置近 N 期各号码出现次数，按次数从高到低排列。\r\n\r\n"
                        + "3. 右侧「中间」控制码掉个数；左侧显示尾部号码，右侧为排序前列。";
                case "号码次数查询":
                    return "1. 每行输入查询号码；左侧 3 行可设不同期数 N1/N2/N3。\r\n\r\n"
                        + "2. 分别按各期数做跟随统计，再将 3 段结果累加后统一排序。\r\n\r\n"
                        + "3. 用于多周期综合衡量同一查询号码的跟随热度。";
                case "位置次数查询":
                    return "1. 每行对应一个位置；左侧 3 行可设不同期数 N1/N2/N3。\r\n\r\n"
                        + "2. 分别统计各期数下该位置号码出现次数，累加后统一排序。\r\n\r\n"
                        + "3. 用于多周期综合衡量同一位置的热号分布。";
                case "近期号码查询":
                    return "1. 每行对应一个位置（赛道）。\r\n\r\n"
                        + "2. 从最新开奖向前回溯，直到该位置出现 N 个不同号码为止，取这段历史做统计。\r\n\r\n"
                        + "3. 10 格按该段历史内出现次数从高到低排列。";
                case "连号查询":
                    return "1. 每行对应一种连号长度（如连2、连3…）。\r\n\r\n"
                        + "2. 统计近 N 期内，各号码作为连号序列组成部分出现的次数。\r\n\r\n"
                        + "3. 10 格按次数从高到低排列；右侧显示排序与隐藏号码。";
                case "追号查询":
                    return "1. 每行对应一种追号组合（两个号码 A、B）。\r\n\r\n"
                        + "2. 统计近 N 期内满足追号条件的开奖，并给出各位置号码排序。\r\n\r\n"
                        + "3. 左侧 3 行分别输入期数与 A/B 号码。";
                case "位置动态":
                    return "1. 每行对应一个位置，可设统计期数 N。\r\n\r\n"
                        + "2. 综合出现次数与遗漏期数加权排序（热号+冷号兼顾）。\r\n\r\n"
                        + "3. 其余用法与「位置查询」相同。";
                case "自动切换":
                    return "1. 每行对应一个位置，默认按位置热号显示。\r\n\r\n"
                        + "2. 当该位置最新开奖号不在当前跟踪集合内时，下一期自动切换为「号码跟随」模式，以该号为查询号统计。\r\n\r\n"
                        + "3. 若跟随模式下该位置再次开出同一号码，则回归位置热号模式。\r\n\r\n"
                        + "4. 「中间」默认 8，控制码掉个数。";
                case "智能AI":
                    return "【AI位置模式】\r\n根据历史开奖，分析下一期第1至第10名各位置可能出现的号码，按概率从高到低排列。\r\n\r\n"
                        + "【AI号码模式】\r\n对指定号码做同现/跟随统计并结合遗漏，由 AI 推测各号码开出概率并排序。\r\n\r\n"
                        + "【与动态捕捉配合】\r\n在「动态捕捉」页勾选「AI每期微调8码」时，AI 仅推算各位置下期 8 码（蓝色显示），"
                        + "不改三档映射与递进/回归规则；若同时开启「方案竞技场」，可点「AI综合Top3」参考各位置竞技场 Top3 综合推算。";
                case "位追切换":
                    return "1. 每行对应一个位置，默认按位置次数聚合（多期累加）显示热号。\r\n\r\n"
                        + "2. 当该位置最新开奖号不在跟踪集合内时，下一期自动切换为「号码次数查询」模式，以该号为查询号。\r\n\r\n"
                        + "3. 若号码模式下该位置再次开出同一号码，则回归位置模式。\r\n\r\n"
                        + "4. 「中间」默认 8，控制码掉个数。";
                case "AI数据":
                    return "规则\r\n根据数据库2天的历史开奖数据来分析出下一期第1名至第10名，可能会出现的号码，按照出现的概率从高到低依次排列。\r\n\r\n说明\r\n不按上面3行期数N截取，直接使用数据库全部历史开奖数据进行分析。";
                case "基线对照":
                    return "1. 使用数据库近2天全部历史开奖，不按界面期数N截取。\r\n\r\n"
                        + "2. 对第1名至第10名，按出现次数从高到低排序；次数相同则遗漏大的靠前。\r\n\r\n"
                        + "3. 中间数量=从热号前列码掉的个数（默认8）；左侧「号码」显示剩下的尾部号码（默认最后2个，如07）；右侧为码掉的前列。\r\n\r\n"
                        + "4. 本页不做AI推演，仅作固定统计基线，用于和随机/其它方案对照。\r\n\r\n"
                        + "5. 纪律建议：单期固定投入、连续未中8期停手、禁止翻倍追亏。";
                case "动态捕捉":
                    return "【推荐玩法】\r\n"
                        + "★ 入门（先试 10～20 期）\r\n"
                        + "  ☑ 列表粘住(40期)\r\n"
                        + "  ☑ 方案竞技场(9种)\r\n"
                        + "  ☑ 不中后递进\r\n"
                        + "  ☑ 中后回归初始\r\n"
                        + "  ☑ 顶档未中绕回初始\r\n"
                        + "  ☑ 第2轮加强选码\r\n"
                        + "  ☐ AI每期微调8码（先关，逻辑更简单）\r\n\r\n"
                        + "★ 进阶（入门稳定后再开）\r\n"
                        + "  在上述基础上 ☑ AI每期微调8码（需 API 密钥）\r\n"
                        + "  按钮变为「AI综合Top3」，蓝码覆盖绿码\r\n\r\n"
                        + "★ 切勿双关\r\n"
                        + "  「不中后递进」与「中后回归初始」至少开一个；全关则档位永不变化，易连续未中。\r\n\r\n"
                        + "【列表粘住方案 · 核心选方案逻辑】\r\n"
                        + "1. 仅使用左侧「开奖列表」近 40 期回放 9 种页签思路（不用全库、不用挂钟）。\r\n"
                        + "2. 评选优先级：10/10 次数最多 → 并列看 9+ 期数 → 再并列看 8+ 期数。\r\n"
                        + "   · 10/10 = 10 个位置全中\r\n"
                        + "   · 9+ = 单期命中 ≥9 位（含 10/10）\r\n"
                        + "   · 8+ = 单期命中 ≥8 位（含 9/10、10/10）\r\n"
                        + "3. 选中后「粘住」该方案，各位置 8 码均走此方案（与列表同源历史）。\r\n"
                        + "4. 粘住期间：每开一期，若非 10/10 则计 1 次「连非10/10」（8/10、9/10 也算没中）。\r\n"
                        + "5. 连续 3 期非 10/10 → 重新评选并换方案（排除刚失效方案）。\r\n"
                        + "6. 一旦 10/10 → 连非计数清零。\r\n"
                        + "7. 标题显示：【粘住方案 xxx ·连非10/10 x/3】；粘住期间不再「满跑N期重选映射」。\r\n\r\n"
                        + "【核心玩法 · 八码与三档】\r\n"
                        + "8. 每行对应一个位置（第1名至第10名）。\r\n"
                        + "9. 以该位置最新开奖号为中心：前N + 自身 + 后M = 固定 8 码（N+M=7）。\r\n"
                        + "10. 「八方案池」8 个窗口方案，分均衡 / 偏前 / 偏后。\r\n"
                        + "11. 初始 / 未中1 / 未中2 各绑定方案池中的一个方案（三档递进仍独立）。\r\n"
                        + "12. 第2轮起（未中1/未中2）可按位加强8码（见「第2轮加强选码」）。\r\n\r\n"
                        + "【递进与判中 · 与投注端「轮」一致】\r\n"
                        + "13. 每个位置 8 码独立计轮：第1轮(初始)→第2轮(未中1)→第3轮(未中2)。\r\n"
                        + "14. 第1轮没中 → 下期第2轮；第2轮没中 → 下期第3轮；第3轮没中 → 回到第1轮。\r\n"
                        + "15. 任意一轮中了 → 下期回到第1轮（须勾选「中后回归初始」）。\r\n"
                        + "16. 判中 / 递进按界面实际 8 码，与投注一致。\r\n"
                        + "17. 每期每位置写入 bet_records_*.jsonl：期号、名次、8码、开出、中否、轮次、次轮。\r\n\r\n"
                        + "【方案竞技场】\r\n"
                        + "18. 9 种页签思路统一回测，供参考对比；粘住开启时 8 码以粘住方案为准。\r\n\r\n"
                        + "【显示优先级】\r\n"
                        + "19. 列表粘住(开) → 粘住方案 8 码\r\n"
                        + "20. 否则：本地（黑）→ 竞技场（绿）→ AI（蓝）\r\n\r\n"
                        + "【数据与复盘】\r\n"
                        + "21. 运行数据在 data 目录；决策写入 decision_history.jsonl。\r\n"
                        + "22. 「下注记录」面板与 CSV 导出可核对各位置第几轮中/未中。\r\n"
                        + "23. 状态按彩种隔离，存于 dynamic_runtime_{彩种}.json。";
                case "智能监控":
                    return "1. 绑定外部投注窗口，并在其「多方方案日志」中打开【方案2】页签。\r\n\r\n"
                        + "2. 规则控制区右侧摘要、10 行号码与档位（轮）从绑定窗口【方案2】表格自动读取。\r\n\r\n"
                        + "3. 左侧「初始/未中1/未中2」前/后窗口为本地规则配置，用于摘要说明。\r\n\r\n"
                        + "4. 点击「读取方案2」可强制刷新；启用监控后新开奖也会自动读取。\r\n\r\n"
                        + "5. 命中统计优先读取「状态」列，并与本地最新期号对齐。";
                // Both names share one text. In client B mode they never reach this case, because
                // the capture check above returns first.
                case "智能号码":
                case "AI智能":
                    return "1. 顶部标签与「管理后台 · 号码推演」一致；标签后数字为服务端近1小时内第3轮没中次数。\r\n\r\n"
                        + "2. 方案A沿用现有服务端推演规则，并自动选择第3轮没中最少的方案。\r\n\r\n"
                        + "3. 方案B按1至10位置独立运行：连续未中每满 N 次重新对比18方案选优（排除刚失效方案）；顶部码 N 固定不变，不因连未加码；中奖后恢复原方案。\r\n\r\n"
                        + "4. 码 N<8 时环绕中心截取；判中按实际显示号码；状态按彩种保存。";
                // Any tab name without its own case, including an empty one, gets this
                // placeholder.
                default:
                    return "暂无规则说明。";
            }
        }

        /// <summary>
        /// Returns true when settings are loaded and either the dynamic-capture-only UI flag or the
        /// skip-cloud-login flag is set; null settings give false. The result decides both which
        /// names the rules dialog lists and which texts the AI names map to.
        /// </summary>
        private bool UseClientBSchemeRules()
        {
            return _appSettings != null
                && (_appSettings.UiDynamicCaptureOnly || _appSettings.SkipCloudLogin);
        }

        /// <summary>
        /// Help text returned for the AI capture tab names, used only in client B mode.
        /// </summary>
        private static string GetAiCaptureOnlyRulesText()
        {
            return "【AI智能 · 使用流程】\r\n"
                + "1. 粘贴 / 填写对应平台 API 密钥（DeepSeek 或智谱），验证成功后密钥框隐藏。\r\n"
                + "2. 验证成功后，原密钥位置显示「最新期号 + 开奖号码」；点击该区域可重新更换密钥。\r\n"
                + "3. 设置中间条「期数 N」：推算必须取近 N 期历史数据。\r\n"
                + "4. 模型固定为 DeepSeek V4 Flash。\r\n"
                + "5. 点「开始」后开始推演；未点开始时左侧网格与右侧号码全部为空。\r\n"
                + "6. 点「停止」结束推演并清空结果。\r\n\r\n"
                + "【推演规则 · 必须遵守】\r\n"
                + "7. 按设定的期数 N，取近 N 期开奖，对第1名～第10名各自推算「下一期」该名次号码。\r\n"
                + "8. 每位按中奖概率从高到低排序，再按顶部「码 N」（可改 1～8）截取显示；各位互不影响。\r\n"
                + "9. 点「开始」后，每开出一期都自动重新推算下一期（未点停止则每期必推）。\r\n"
                + "10. 只用真实 AI 按上述规则的概率序结果，不使用本地频率回退冒充 AI。\r\n"
                + "11. 判中按实际显示的号码（与「码 N」一致）。\r\n\r\n"
                + "【界面说明】\r\n"
                + "12. 顶部「码」可编辑，改后同步到查询条件各行「码」，并按新码数刷新展示。\r\n"
                + "13. 左侧：各位置推演号码（彩色球）。\r\n"
                + "14. 右侧「查询条件」：位置、号码、码N，与左侧结果对应。";
        }

        /// <summary>
        /// Help text returned for the AI deduce tab names, used only in client B mode.
        /// </summary>
        private static string GetAiDeduceRulesText()
        {
            return "【AI推演 · 使用流程】\r\n"
                + "1. 中间控制条与「AI智能」相同：AI密钥 / 粘贴 / 期数 / 模型 / 开始·停止。\r\n"
                + "2. 粘贴或填写对应平台 API 密钥（DeepSeek 或智谱）并验证；验证成功后密钥处显示最新开奖，可点击更换。\r\n"
                + "3. 顶部 3 行可设位置分析期数（默认 40）；下方「查询条件」对应第1～10名。\r\n"
                + "4. 顶部「码 N」与查询条件各行「码」同步（可改 1～8）；改顶部码后各行一并更新。\r\n"
                + "5. 点「开始」启动推演；点「停止」结束。\r\n\r\n"
                + "【推演说明】\r\n"
                + "6. 必须按所设期数取近 N 期历史，推算下一期第1～10名号码；按概率从高到低排列，再按「码 N」截取显示。\r\n"
                + "7. 点「开始」后每开出一期自动重新推算下一期（未停止则每期必推）。\r\n"
                + "8. 左侧网格为各位置号码与次数；右侧「号码 / 码」与左侧对应。\r\n"
                + "9. 查询条件不显示「查」按钮（与 AI智能 一致，开奖后自动刷新）。\r\n"
                + "10. 与「AI智能」共用同一套密钥、模型与启停状态；切页不重新验证密钥。\r\n\r\n"
                + "【与 AI智能 的区别】\r\n"
                + "11. AI智能：精简界面，顶部「码」可改 1～8 并同步各行。\r\n"
                + "12. AI推演：保留顶部期数区与完整查询条件，码数可调并与顶栏同步。";
        }

        /// <summary>
        /// Shows a modal rules dialog. In client B mode it lists only the AI capture name.
        /// Otherwise it lists the display name of each visible function-query tab in tab order.
        /// With one name there is no side list and the text panel widens; with several, selecting a
        /// list entry swaps the title and body. The entry preselected is the one whose name equals
        /// the main combo's current tab name, or the first entry if none matches.
        /// </summary>
        private void ShowSchemeRulesDialog(IWin32Window owner = null)
        {
            List<string> schemeNameList = new List<string>();
            if (UseClientBSchemeRules())
                schemeNameList.Add("AI智能");
            else
                for (int i = 0; i < StatsFunctionQueryTabCount; i++)
                    if (IsFunctionQueryTabVisible(i)) schemeNameList.Add(GetFunctionQueryTabDisplayName(i));
            // This fallback guarantees at least one name, so schemeNames[selectedIndex] below
            // cannot go out of range.
            if (schemeNameList.Count == 0) schemeNameList.Add(StatsFunctionQueryTabNames[DynamicCaptureTabIndex]);
            string[] schemeNames = schemeNameList.ToArray();
            bool singleScheme = schemeNames.Length == 1;
            bool clientBTitle = UseClientBSchemeRules();
            // Matching is by display name with an ordinal comparison. A hidden current tab, or
            // client B mode listing only the AI name, leaves selectedIndex at 0.
            int selectedTab = GetFunctionQueryComboIndex();
            string selectedTabName = GetFunctionQueryTabDisplayName(selectedTab);
            int selectedIndex = 0;
            for (int i = 0; i < schemeNames.Length; i++)
            {
                if (string.Equals(schemeNames[i], selectedTabName, StringComparison.Ordinal))
                {
                    selectedIndex = i;
                    break;
                }
            }

            const int listWidth = 148;
            // Four fixed layouts are chosen by (client B, single scheme). For example, client B
            // with a single scheme gives a 620×640 dialog with a 560-high view. viewH is shared by
            // the list and the rules panel, and the close button sits 10 px below it at y = 12 +
            // 560 + 10 = 582, leaving 30 px under the 28-high button.
            int viewH = clientBTitle
                ? (singleScheme ? 560 : 500)
                : (singleScheme ? 520 : 380);
            int dlgH = clientBTitle
                ? (singleScheme ? 640 : 580)
                : (singleScheme ? 580 : 440);
            int dlgW = clientBTitle
                ? (singleScheme ? 620 : 680)
                : (singleScheme ? 580 : 620);
            // The using block disposes the dialog and its child controls once ShowDialog returns.
            using (Form dlg = new Form
            {
                Text = clientBTitle
                    ? (singleScheme ? "AI智能规则" : "客服端B · 规则说明")
                    : (singleScheme ? "动态捕捉规则" : "方案规则"),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(dlgW, dlgH),
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                BackColor = Color.FromArgb(248, 249, 251)
            })
            {
                ListBox schemeList = null;
                if (!singleScheme)
                {
                    // The list is 120 px wide in client B mode and 148 px otherwise. panelLeft
                    // below repeats the same choice, so the panel always starts 4 px right of the
                    // list.
                    schemeList = new ListBox
                    {
                        Location = new Point(12, 12),
                        Size = new Size(clientBTitle ? 120 : listWidth, viewH),
                        BorderStyle = BorderStyle.FixedSingle,
                        Font = new Font(this.Font.FontFamily, 9.5f, FontStyle.Regular),
                        IntegralHeight = false,
                        ItemHeight = 28,
                        BackColor = Color.White
                    };
                    schemeList.Items.AddRange(schemeNames);
                    // Set before the SelectedIndexChanged handler is attached, so it does not fire
                    // here; the initial title and body come from the initializers below.
                    schemeList.SelectedIndex = selectedIndex;
                }
                // For example, non-client-B with several schemes gives panelLeft = 12 + 148 + 4 =
                // 164, panelW = 620 − 164 − 12 = 444 and bodyW = 412. The 32 px subtracted for
                // bodyW is 16 px of padding on each side inside the panel.
                int panelLeft = singleScheme ? 12 : (12 + (clientBTitle ? 120 : listWidth) + 4);
                int panelW = dlgW - panelLeft - 12;
                int bodyW = panelW - 32;
                var rulesPanel = new Panel
                {
                    Location = new Point(panelLeft, 12),
                    Size = new Size(panelW, viewH),
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle
                };

                var titleLabel = new Label
                {
                    Location = new Point(16, 12),
                    Size = new Size(bodyW, 28),
                    Font = new Font(this.Font.FontFamily, 12f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 40, 55),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = schemeNames[selectedIndex]
                };
                // Height viewH − 64 fills the panel below the title: a 48 px top offset plus a 16
                // px bottom margin.
                var bodyBox = new TextBox
                {
                    Location = new Point(16, 48),
                    Size = new Size(bodyW, viewH - 64),
                    Multiline = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.White,
                    ScrollBars = ScrollBars.Vertical,
                    Font = new Font(this.Font.FontFamily, 9.5f, FontStyle.Regular),
                    ForeColor = Color.FromArgb(45, 50, 60),
                    Text = GetSchemeRulesTextForTab(schemeNames[selectedIndex])
                };

                if (schemeList != null)
                {
                    // The range check covers SelectedIndex being −1. Moving the caret to the start
                    // and scrolling to it keeps a newly loaded text from keeping the previous
                    // scroll position.
                    schemeList.SelectedIndexChanged += delegate
                    {
                        if (schemeList.SelectedIndex >= 0 && schemeList.SelectedIndex < schemeNames.Length)
                        {
                            string tabName = schemeNames[schemeList.SelectedIndex];
                            titleLabel.Text = tabName;
                            bodyBox.Text = GetSchemeRulesTextForTab(tabName);
                            bodyBox.SelectionStart = 0;
                            bodyBox.ScrollToCaret();
                        }
                    };
                }

                rulesPanel.Controls.Add(titleLabel);
                rulesPanel.Controls.Add(bodyBox);

                var closeButton = new Button
                {
                    Text = "关闭",
                    DialogResult = DialogResult.OK,
                    Location = new Point(dlgW - 92, 12 + viewH + 10),
                    Size = new Size(80, 28)
                };
                if (schemeList != null) dlg.Controls.Add(schemeList);
                dlg.Controls.Add(rulesPanel);
                dlg.Controls.Add(closeButton);
                // The same button is both accept and cancel, so Enter and Esc both close the
                // dialog.
                dlg.AcceptButton = closeButton;
                dlg.CancelButton = closeButton;
                // With no owner passed, the dialog is centered on the main form.
                dlg.ShowDialog(owner ?? this);
            }
        }
        /// <summary>
        /// Opens all three output query windows side by side, centered as a group on the primary
        /// screen's working area. Bindings are synced first so each window title shows its current
        /// bound tab. Live windows are reused; null or disposed ones are rebuilt and wired to the
        /// closed, settings and hide-count events. All windows are refreshed at the end.
        /// </summary>
        private void ShowOutputQueryPage()
        {
            SyncOutputQueryTabBindings();

            var work = Screen.PrimaryScreen.WorkingArea;
            const int gap = 12;
            // This assumes three windows 330 px wide: 3 × 330 + 2 × 12 = 1014. Left edges fall at
            // offsets 0, 342 and 684. On a 1920-wide working area starting at 0, baseLeft = (1920
            // − 1014) / 2 = 453. Math.Max pins the group to the working-area edge when the screen
            // is smaller.
            int totalW = 990 + gap * 2;
            int totalH = 450;
            int baseLeft = work.Left + Math.Max(0, (work.Width - totalW) / 2);
            int baseTop = work.Top + Math.Max(0, (work.Height - totalH) / 2);

            for (int i = 0; i < 3; i++)
            {
                // PanelIndex is 1-based; the event handlers subtract 1 to get back to this array
                // slot.
                int panelIndex = i + 1;
                OutputQueryForm f = _outputQueryForms[i];
                if (f == null || f.IsDisposed)
                {
                    f = new OutputQueryForm(panelIndex);
                    f.FormClosed += OutputQueryFormClosed;
                    f.SettingsClicked += OutputQueryFormSettingsClicked;
                    f.HideCountChanged += OutputQueryFormHideCountChanged;
                    f.HideCountFillBelowRequested += OutputQueryFormHideCountFillBelowRequested;
                    _outputQueryForms[i] = f;
                }

                f.Owner = null;
                f.ShowInTaskbar = true;
                int tab = _outputQueryTabBindings[i];
                // A binding outside the tab-name array, such as −1, gives an empty title.
                f.SetTabTitle(tab >= 0 && tab < StatsFunctionQueryTabNames.Length ? StatsFunctionQueryTabNames[tab] : "");
                f.Location = new Point(baseLeft + i * (330 + gap), baseTop);

                if (!f.Visible)
                    f.Show();
                else
                    f.BringToFront();
                // The restore runs after Show, so a window that was minimized comes back to normal
                // size.
                if (f.WindowState == FormWindowState.Minimized)
                    f.WindowState = FormWindowState.Normal;
                // Setting this flag makes EnsureOutputQueryFormsStayVisible keep the window on
                // screen.
                _outputQueryFormsOpen[i] = true;
            }

            RefreshOutputQueryFormsWithTabSwitch();
        }

        /// <summary>
        /// Unhooks the settings and hide-count handlers from the closing window and clears its open
        /// flag, which stops EnsureOutputQueryFormsStayVisible from re-showing it. The form stays
        /// in _outputQueryForms; ShowOutputQueryPage replaces it once it is disposed.
        /// </summary>
        private void OutputQueryFormClosed(object sender, FormClosedEventArgs e)
        {
            OutputQueryForm form = sender as OutputQueryForm;
            if (form == null) return;
            form.SettingsClicked -= OutputQueryFormSettingsClicked;
            form.HideCountChanged -= OutputQueryFormHideCountChanged;
            form.HideCountFillBelowRequested -= OutputQueryFormHideCountFillBelowRequested;
            for (int i = 0; i < 3; i++)
            {
                // The slot is found by reference, not by PanelIndex.
                if (ReferenceEquals(_outputQueryForms[i], form))
                {
                    _outputQueryFormsOpen[i] = false;
                    break;
                }
            }
        }

        private void OutputQueryFormSettingsClicked(object sender, EventArgs e)
        {
            OutputQueryForm form = sender as OutputQueryForm;
            if (form != null)
                ShowOutputQueryWindowSettingsDialog(form.PanelIndex - 1, form);
        }

        /// <summary>
        /// Copies a hide-count edit from an output window to the main form's source row, then sends
        /// the recomputed sorted and hidden numbers back to that window row. Source rows belong to
        /// whichever tab the function-query combo shows, so the combo is switched to the window's
        /// bound tab first. The finally block switches it back even if the update throws.
        /// e.RowIndex is 0-based while FindOutputQuerySourceRow takes a 1-based row, hence the +1.
        /// </summary>
        private void OutputQueryFormHideCountChanged(object sender, OutputQueryHideCountChangedEventArgs e)
        {
            OutputQueryForm form = sender as OutputQueryForm;
            if (form == null || e == null) return;
            int windowIndex = form.PanelIndex - 1;
            // A PanelIndex outside 1..3 is ignored, which also keeps the _outputQueryTabBindings
            // lookup in range.
            if (windowIndex < 0 || windowIndex >= 3) return;

            int savedCombo = GetFunctionQueryComboIndex();
            int tab = _outputQueryTabBindings[windowIndex];
            try
            {
                // A negative binding leaves the current tab in place, so the row is looked up on
                // whatever tab is showing.
                if (tab >= 0 && GetFunctionQueryComboIndex() != tab)
                    ApplyFunctionQueryTabIndex(_positionSection, tab);

                StatsRowUi row = FindOutputQuerySourceRow(e.RowIndex + 1);
                if (row?.HideCountBox != null)
                {
                    row.HideCountBox.Text = e.HideCountText ?? "";
                    // This must run after the Text assignment so the sorted and hidden boxes
                    // reflect the new count before they are copied to the window.
                    UpdateRowSortedNumbersBox(row);
                    form.UpdateRowNumbers(
                        e.RowIndex,
                        row.HideCountBox.Text ?? "",
                        row.SortedNumbersBox?.Text ?? "",
                        row.HiddenNumbersBox?.Text ?? "");
                }
            }
            finally
            {
                // The check compares against the live index instead of tracking whether a switch
                // happened, so nothing is reapplied when the tab never changed.
                if (GetFunctionQueryComboIndex() != savedCombo)
                    ApplyFunctionQueryTabIndex(_positionSection, savedCombo);
            }
        }

        /// <summary>
        /// Follows the same switch-and-restore pattern as the hide-count handler, for a request to
        /// fill the hide count downward from one row. rowIndex must be 0..9 because the windows
        /// have ten rows. After FillHideCountBelow the whole window is refreshed, unlike the
        /// single-row update in the hide-count handler.
        /// </summary>
        private void OutputQueryFormHideCountFillBelowRequested(object sender, int rowIndex)
        {
            OutputQueryForm form = sender as OutputQueryForm;
            if (form == null || rowIndex < 0 || rowIndex >= 10) return;
            int windowIndex = form.PanelIndex - 1;
            if (windowIndex < 0 || windowIndex >= 3) return;

            int savedCombo = GetFunctionQueryComboIndex();
            int tab = _outputQueryTabBindings[windowIndex];
            try
            {
                if (tab >= 0 && GetFunctionQueryComboIndex() != tab)
                    ApplyFunctionQueryTabIndex(_positionSection, tab);

                StatsRowUi row = FindOutputQuerySourceRow(rowIndex + 1);
                if (row != null)
                {
                    FillHideCountBelow(row);
                    RefreshOutputQueryForm(windowIndex);
                }
            }
            finally
            {
                if (GetFunctionQueryComboIndex() != savedCombo)
                    ApplyFunctionQueryTabIndex(_positionSection, savedCombo);
            }
        }

        /// <summary>
        /// Binds one output window to a function-query tab through a radio button for each visible
        /// tab. A current profile is required; without one, a message is shown and nothing changes.
        /// The stored binding is replaced by the first visible tab when it is out of range or
        /// hidden. On OK the choice is saved, bindings are resynced and the window and page are
        /// refreshed; Cancel changes nothing.
        /// </summary>
        private void ShowOutputQueryWindowSettingsDialog(int windowIndex, IWin32Window owner)
        {
            if (windowIndex < 0 || windowIndex >= 3) return;
            if (CurrentProfile() == null)
            {
                MessageBox.Show(owner ?? this, "请先选择玩法。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Must run before OutputQueryWindowTabs is indexed below.
            EnsureOutputQueryWindowTabSettings();
            int selectedIndex = _appSettings.OutputQueryWindowTabs[windowIndex];
            if (selectedIndex < 0 || selectedIndex >= StatsFunctionQueryTabCount
                || !IsFunctionQueryTabVisible(selectedIndex))
                selectedIndex = GetFirstVisibleFunctionQueryTabIndex();

            using (Form dlg = new Form
            {
                Text = "绑定窗口 - 查询条件" + (windowIndex + 1),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(420, 220),
                Font = Font
            })
            {
                var group = new GroupBox
                {
                    Text = "查询标签显示",
                    Location = new Point(16, 16),
                    Size = new Size(388, 160)
                };

                // The array is indexed by tab index, so hidden tabs leave null slots. Placement
                // uses visibleCount instead, packing visible tabs into three 124 px columns with
                // 28 px rows. The fifth visible tab (visibleCount 4) lands in column 1, row 1, at
                // (140, 52).
                var tabChecks = new RadioButton[StatsFunctionQueryTabCount];
                int visibleCount = 0;
                for (int i = 0; i < StatsFunctionQueryTabCount; i++)
                {
                    if (!IsFunctionQueryTabVisible(i)) continue;
                    int tabIndex = i;
                    tabChecks[i] = new RadioButton
                    {
                        Text = StatsFunctionQueryTabNames[i],
                        AutoSize = true,
                        Checked = tabIndex == selectedIndex,
                        Location = new Point(16 + visibleCount % 3 * 124, 24 + visibleCount / 3 * 28)
                    };
                    group.Controls.Add(tabChecks[i]);
                    visibleCount++;
                }

                dlg.Controls.Add(group);

                var okButton = new Button
                {
                    Text = "确定",
                    DialogResult = DialogResult.OK,
                    Location = new Point(252, 178),
                    Size = new Size(70, 28)
                };
                var cancelButton = new Button
                {
                    Text = "取消",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(332, 178),
                    Size = new Size(70, 28)
                };
                dlg.Controls.AddRange(new Control[] { okButton, cancelButton });
                dlg.AcceptButton = okButton;
                dlg.CancelButton = cancelButton;

                if (dlg.ShowDialog(owner ?? this) != DialogResult.OK)
                    return;

                // If no radio button is checked, the previously resolved index is kept.
                int newTab = selectedIndex;
                for (int i = 0; i < StatsFunctionQueryTabCount; i++)
                {
                    if (tabChecks[i] != null && tabChecks[i].Checked)
                    {
                        newTab = i;
                        break;
                    }
                }

                _appSettings.OutputQueryWindowTabs[windowIndex] = newTab;
                SaveSettings();
                SyncOutputQueryTabBindings();
                RefreshOutputQueryForm(windowIndex);
                RefreshOutputQueryPageIfVisible();
            }
        }

        /// <summary>
        /// Null settings or a blank title give the "not yet bound" text; otherwise the saved title
        /// is returned.
        /// </summary>
        private static string GetBoundWindowHintText(AppSettings settings)
        {
            if (settings == null || String.IsNullOrWhiteSpace(settings.BoundWindowTitle))
                return "尚未绑定";
            return settings.BoundWindowTitle;
        }

        /// <summary>
        /// Looks up the saved window by its title and class. If that finds nothing and a title
        /// exists, it retries with an empty class argument. The result is stored even when it is
        /// zero, so a failed lookup clears the handle; null settings clear it too.
        /// </summary>
        private void ResolveBoundExternalWindow()
        {
            if (_appSettings == null)
            {
                _boundExternalWindowHandle = IntPtr.Zero;
                return;
            }
            IntPtr h = Win32Native.FindBoundWindow(
                _appSettings.BoundWindowTitle,
                _appSettings.BoundWindowClass);
            if (h == IntPtr.Zero && !String.IsNullOrWhiteSpace(_appSettings.BoundWindowTitle))
                h = Win32Native.FindBoundWindow(_appSettings.BoundWindowTitle, "");
            _boundExternalWindowHandle = h;
        }

        /// <summary>
        /// Shows the modal picker overlay, passing the main form's handle. Cancel or an invalid
        /// pick returns from the whole method, skipping the panel update at the end. On success it
        /// stores the handle, title and class (null becomes empty) and saves settings. It then
        /// updates the status label if present, confirms with a message box and refreshes the smart
        /// monitor panel.
        /// </summary>
        private void StartExternalWindowPick(IWin32Window owner = null)
        {
            using (var picker = new WindowPickOverlay(Handle))
            {
                if (picker.ShowDialog(owner ?? this) != DialogResult.OK) return;
                if (picker.SelectedWindow == null || !picker.SelectedWindow.IsValid) return;

                _boundExternalWindowHandle = picker.SelectedWindow.Handle;
                // Settings are created if missing so the title and class have somewhere to be
                // stored and saved.
                if (_appSettings == null) _appSettings = new AppSettings();
                _appSettings.BoundWindowTitle = picker.SelectedWindow.Title ?? "";
                _appSettings.BoundWindowClass = picker.SelectedWindow.ClassName ?? "";
                SaveSettings();
                if (_statusLabel != null)
                    _statusLabel.Text = "已绑定窗口：" + _appSettings.BoundWindowTitle;
                MessageBox.Show(owner ?? this, "已绑定窗口：\r\n" + _appSettings.BoundWindowTitle,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            UpdateSmartMonitorPanel();
        }
    }
}
