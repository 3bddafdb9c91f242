/*
 * Holds the tab metadata and small helpers for MainForm's statistics function-query area. This
 * covers the sixteen query tab names with their widths and colors, the smart-number scheme tab
 * layout, and the index tests that map a combo index to a query kind. A combo index is normalized
 * and then tested by the Is...ComboIndex helpers to pick behaviour. The display-name and layout
 * helpers read the current profile and UI mode. It also decides which bottom-grid rows take part
 * in position mapping and which client executables count as usable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LotteryMonitor
{
    /// <summary>
    /// The explicit values 0 and 1 keep the stored numbers stable if the members are reordered.
    /// </summary>
    internal enum SmartNumberRulePlanType { PlanA = 0, PlanB = 1 }

    public sealed partial class MainForm
    {
        /// <summary>
        /// Public, static and writable, starting from DefaultAppVersion, so it can be overwritten
        /// at run time.
        /// </summary>
        public static string AppVersion = DefaultAppVersion;
        private static readonly object SettingsFileLock = new object();

        /// <summary>
        /// The helpers below depend on this index order: 1 and 7 are position queries, 8 is 自动切换, 9
        /// 智能AI, 10 位追切换, 11 AI数据, 12 基线对照 and 14 智能监控. Inserting or reordering names shifts those
        /// meanings.
        /// </summary>
        private static readonly string[] StatsFunctionQueryTabNames = new[]
        {
            "号码查询", "位置查询", "号码次数查询", "位置次数查询", "近期号码查询", "连号查询", "追号查询", "位置动态",
            "自动切换", "智能AI", "位追切换", "AI数据", "基线对照", "动态捕捉", "智能监控", "智能号码"
        };
        /// <summary>
        /// Must stay parallel to the names, one width per tab for sixteen tabs in all. The wide
        /// width goes to tabs 2, 3 and 4.
        /// </summary>
        private static readonly int[] StatsFunctionQueryTabWidths = new[]
        {
            StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthWide, StatsFunctionQueryTabWidthWide,
            StatsFunctionQueryTabWidthWide, StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthNarrow,
            StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthNarrow,
            StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthNarrow, StatsFunctionQueryTabWidthNarrow
        };
        /// <summary>
        /// Static initializers in a file run top to bottom, so this sum must stay after the widths
        /// array. Moved above it, SumWidths would get null and throw.
        /// </summary>
        private static readonly int StatsFunctionQueryBarWidth = SumWidths(StatsFunctionQueryTabWidths);
        /// <summary>
        /// Full header width: the tab bar, then a gap, then the save area.
        /// </summary>
        private static readonly int StatsFunctionQueryHeaderWidth = StatsFunctionQueryBarWidth + StatsFunctionQueryHeaderGap + StatsFunctionQuerySaveWidth;
        private static int SumWidths(int[] w) { int s = 0; foreach (int x in w) s += x; return s; }

        /// <summary>
        /// Blue fill with white text marks the selected tab, grey tones mark the others, and the
        /// two greens are for the save button and its hover state.
        /// </summary>
        private static readonly Color StatsFunctionQueryTabActiveBackColor = Color.FromArgb(0, 102, 204);
        private static readonly Color StatsFunctionQueryTabActiveForeColor = Color.White;
        private static readonly Color StatsFunctionQueryTabActiveBorderColor = Color.FromArgb(0, 82, 170);
        private static readonly Color StatsFunctionQueryTabInactiveBackColor = Color.FromArgb(242, 244, 247);
        private static readonly Color StatsFunctionQueryTabInactiveForeColor = Color.FromArgb(50, 60, 75);
        private static readonly Color StatsFunctionQueryTabInactiveBorderColor = Color.FromArgb(200, 205, 212);
        private static readonly Color StatsFunctionQueryTabHoverBackColor = Color.FromArgb(226, 238, 252);
        private static readonly Color StatsFunctionQueryTabBarBorderColor = Color.FromArgb(200, 205, 212);
        private static readonly Color StatsFunctionQueryTabSaveBackColor = Color.FromArgb(20, 140, 100);
        private static readonly Color StatsFunctionQueryTabSaveHoverBackColor = Color.FromArgb(12, 118, 84);

        private static readonly string[] SmartNumberDeductionTabKeys = SmartNumberDeductionStats.SchemeNames;
        /// <summary>
        /// The labels are the very same array object as the keys, so each tab shows its scheme
        /// name.
        /// </summary>
        private static readonly string[] SmartNumberDeductionTabLabels = SmartNumberDeductionTabKeys;
        /// <summary>
        /// Eighteen widths: the first ten tabs are 80 wide and the last eight are 100.
        /// </summary>
        private static readonly int[] SmartNumberDeductionTabWidths = new[] { 80, 80, 80, 80, 80, 80, 80, 80, 80, 80, 100, 100, 100, 100, 100, 100, 100, 100 };
        private static readonly Color[] SmartNumberPositionSchemeColors = new[]
        {
            Color.FromArgb(16, 110, 190), Color.FromArgb(16, 128, 88), Color.FromArgb(180, 83, 9), Color.FromArgb(140, 60, 170),
            Color.FromArgb(200, 40, 60), Color.FromArgb(0, 130, 140), Color.FromArgb(120, 100, 20), Color.FromArgb(90, 90, 90)
        };
        private static readonly int[] SchemePoolWindowBefore = AppSettings.CreateDefaultDynamicBefore();
        private static readonly int[] SchemePoolWindowAfter = AppSettings.CreateDefaultDynamicAfter();
        /// <summary>
        /// One label per slot, in the order 偏后, 偏后, 均衡, 均衡, 偏前, 偏前, 偏后, 偏前.
        /// </summary>
        private static readonly string[] SchemePoolWindowCategory = new[] { "偏后", "偏后", "均衡", "均衡", "偏前", "偏前", "偏后", "偏前" };

        private static bool IsPositionQueryComboIndex(int index) { return index == 1 || index == 7; }
        private static bool IsAutoSwitchQueryComboIndex(int index) { return index == 8; }
        private static bool IsSmartAiQueryComboIndex(int index) { return index == 9; }
        private static bool IsPosChaseSwitchQueryComboIndex(int index) { return index == 10; }
        private static bool IsAiDataQueryComboIndex(int index) { return index == 11; }
        /// <summary>
        /// Under this test the smart AI tab (9) and the AI data tab (11) behave alike.
        /// </summary>
        private static bool IsSmartAiLikeQueryComboIndex(int index) { return IsSmartAiQueryComboIndex(index) || IsAiDataQueryComboIndex(index); }
        private static bool IsBaselineQueryComboIndex(int index) { return index == 12; }
        private static bool IsSmartMonitorQueryComboIndex(int index) { return index == 14; }
        /// <summary>
        /// True for the DynamicCaptureTabIndex constant as well as for the fixed smart monitor
        /// index 14.
        /// </summary>
        private static bool IsDynamicNumberQueryComboIndex(int index) { return index == DynamicCaptureTabIndex || IsSmartMonitorQueryComboIndex(index); }
        private static bool IsSmartNumberQueryComboIndex(int index) { return index == SmartNumberQueryComboIndex; }
        private static bool IsDynamicCaptureOnlyAllowedFunctionTab(int index) { return index == DynamicCaptureOnlyFunctionTabIndex || index == 9; }
        /// <summary>
        /// Indexes out of range fall back to 0, the number query.
        /// </summary>
        private static int NormalizeFunctionQueryComboIndex(int index) { return index < 0 || index >= StatsFunctionQueryTabCount ? 0 : index; }

        /// <summary>
        /// Under client-B scheme rules or the dynamic-capture-only UI, tab 9 is relabelled AI推演 and
        /// the smart-number tab becomes AI智能. An out-of-range index gives an empty label.
        /// </summary>
        private string GetFunctionQueryTabDisplayName(int index)
        {
            if (index < 0 || index >= StatsFunctionQueryTabNames.Length) return "";
            bool clientB = UseClientBSchemeRules() || IsDynamicCaptureOnlyUi();
            if (clientB && IsSmartAiQueryComboIndex(index)) return "AI推演";
            if (clientB && IsSmartNumberQueryComboIndex(index)) return "AI智能";
            return StatsFunctionQueryTabNames[index];
        }
        private bool IsDynamicCaptureOnlySmartAiPage() { return IsDynamicCaptureOnlyUi() && IsSmartAiQueryComboIndex(GetFunctionQueryComboIndex()); }
        private bool IsDynamicCaptureOnlySmartNumberPage() { return IsDynamicCaptureOnlyUi() && IsSmartNumberQueryComboIndex(GetFunctionQueryComboIndex()); }
        /// <summary>
        /// Content starts 8 pixels below the function-query bar. When that panel does not exist,
        /// the bar bottom is estimated as 6 plus the combo height.
        /// </summary>
        private int GetDynamicCaptureOnlyContentAnchorY()
        {
            Panel bar = _positionSection != null ? _positionSection.FunctionQueryComboPanel : null;
            return bar != null ? bar.Bottom + 8 : 6 + StatsFunctionQueryComboHeight + 8;
        }
        /// <summary>
        /// A row counts only if it is a Function-mode row in the section's second grid and its
        /// RowIndex is below the smaller of 10 and the lottery's position count. With no current
        /// profile, the lottery code passed is empty. Example: a maximum of 5 positions leaves rows
        /// 0 to 4 active.
        /// </summary>
        private bool IsActivePositionMappedBottomRow(StatsRowUi row, StatsSectionUi section)
        {
            if (row == null || section == null || row.Mode != StatsRowMode.Function || !ReferenceEquals(row.Grid, section.SecondGrid)) return false;
            return row.RowIndex >= 0 && row.RowIndex < Math.Min(10, StatsAnalysis.MaxPosition(CurrentProfile() != null ? CurrentProfile().LotteryCode : ""));
        }
        private int GetFunctionQueryVisibleBottomRowCount(StatsSectionUi section)
        {
            int n = 0;
            if (section == null) return 0;
            foreach (StatsRowUi r in section.Rows) if (IsActivePositionMappedBottomRow(r, section)) n++;
            return n;
        }
        /// <summary>位置类查询的 10 格：号码查询（下方行为查询号码）按跟随/同现统计；位置动态按次数与遗漏加权；其余按位置热号。</summary>
        private string[] ResolvePositionQueryDisplay(List<DrawRecord> records, int position, string lotteryCode, int comboIndex)
        {
            // Any comboIndex other than 0 and 7, including 1, falls through to the position hot
            // display.
            if (comboIndex == 0)
                return CalcNumberQueryDisplay(records, position, lotteryCode, GetNumberQuerySimultaneousModeForQueryNum(position, lotteryCode));
            if (comboIndex == 7)
                return StatsAnalysis.CalcPositionHybridDisplay(records, position, lotteryCode);
            return StatsAnalysis.CalcPositionHotDisplay(records, position, lotteryCode);
        }

        /// <summary>多开可用的客户端 exe：存在、非空，且不是 TryCleanupJunkClientExecutables 清理的 ._* / *cache* 残留。</summary>
        private static bool IsStableClientExecutable(string path)
        {
            // Examples: a non-empty client.exe passes. ._client.exe, ClientCache.exe, a .dll, a
            // zero-byte file and any path whose size cannot be read are all rejected.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            string name = Path.GetFileName(path);
            if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("._", StringComparison.Ordinal)
                || name.IndexOf("cache", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            try { return new FileInfo(path).Length > 0; } catch { return false; }
        }
    }
}
