/*
 * Plain holders for the statistics UI. StatsSectionUi keeps one section's grids, panels and
 * controls for every function-query page. StatsRowUi keeps one row's input boxes plus per-row
 * state for auto-switch, position-chase and dynamic scheme tracking. Each row points back to its
 * section and to the grid it sits in, and MainForm tells bottom-grid rows apart by comparing a
 * row's Grid reference with the section's SecondGrid. Sections also record controls with a base Y
 * coordinate through Track.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace LotteryMonitor
{
    /// <summary>
    /// Function is the mode MainForm's position-mapping check requires of a row.
    /// </summary>
    internal enum StatsRowMode { Cycle, Number, Position, Function }

    /// <summary>
    /// Holds one streak band as two already-formatted strings: the streak and its count.
    /// </summary>
    internal sealed class LinkedStreakBand { public string StreakText; public string CountText; }

    internal sealed class StatsSectionUi
    {
        /// <summary>
        /// Holds the control and base-Y pairs added by Track, in call order; duplicates are not
        /// filtered.
        /// </summary>
        private readonly List<KeyValuePair<Control, int>> _tracked = new List<KeyValuePair<Control, int>>();
        public StatsRowMode Mode;
        public readonly List<StatsRowUi> Rows = new List<StatsRowUi>();
        public Panel HeaderPanel;
        public DataGridView Grid;
        public DataGridView SecondGrid;
        public Panel SplitGridHeaderPanel;
        public int SplitAnchorY;
        public Panel FunctionQueryComboPanel;
        public TabControl FunctionQueryCombo;
        public Panel FunctionQueryTabStrip;
        public Control[] FunctionQueryTabHeaders;
        public Panel FunctionQuerySavePanel;
        public GroupBox FunctionQueryControlsGroupBox;
        public Panel SmartAiKeyPanel;
        public Label SmartAiKeyCaptionLabel;
        public TextBox SmartAiKeyBox;
        public Label SmartAiKeyStatusLabel;
        public Panel SmartAiKeyTagPanel;
        public Label SmartAiKeyTagLabel;
        public Button SmartAiPasteBtn;
        public ComboBox SmartAiModelCombo;
        public Button SmartAiStartBtn;
        public Button SmartAiStopBtn;
        public ComboBox SmartAiQueryModeCombo;
        public Panel AiDataPanel;
        public Label AiDataSummaryLabel;
        public ListView AiDataListView;
        public GroupBox SmartMonitorPanel;
        public Label SmartMonitorBoundLabel;
        public Button SmartMonitorBindBtn;
        public Button SmartMonitorFocusBtn;
        public Label SmartMonitorStatusLabel;
        public CheckBox SmartMonitorEnabledBox;
        public GroupBox SmartMonitorSchemePanel;
        public TextBox[] SmartMonitorSchemeIssueBoxes;
        public DataGridView[] SmartMonitorSchemeGrids;
        public GroupBox SmartNumberSchemePanel;
        public Panel SmartNumberSchemeTabStrip;
        public Button[] SmartNumberSchemeTabHeaders;
        public FlowLayoutPanel SmartNumberPositionSchemeStrip;
        public Label SmartNumberCurrentSchemeLabel;
        public Label SmartNumberIssueLabel;
        public TextBox SmartNumberIssueBox;
        public Label SmartNumberIssueHint;
        public Label SmartNumberMinutesLabel;
        public Label SmartNumberMissSwitchLabel;
        public TextBox SmartNumberMissSwitchBox;
        public Label SmartNumberMissSwitchSuffixLabel;
        public Panel SmartNumberPlanPanel;
        public Button SmartNumberPlanABtn;
        public Button SmartNumberPlanBBtn;
        public GroupBox DynamicRulePanel;
        public Label DynamicSchemePoolLabel;
        public Label DynamicSchemeMapLabel;
        public Button DynamicAiRankBtn;
        public Label DynamicStatusLabel;
        public Label DynamicEvalPeriodCaptionLabel;
        public NumericUpDown DynamicEvalPeriodBox;
        public Label DynamicRunPeriodCaptionLabel;
        public NumericUpDown DynamicRunPeriodBox;
        public CheckBox DynamicContinueOnMissBox;
        public CheckBox DynamicContinueOnHitBox;
        public CheckBox DynamicResetOnTopTierMissBox;
        public CheckBox DynamicTierBoostBox;
        public CheckBox DynamicAiControlAllBox;
        public CheckBox DynamicArenaEnabledBox;
        public CheckBox DynamicListSchemeStickBox;
        public TextBox DynamicAiFeedbackBox;
        public GroupBox DynamicReviewPanel;
        public Label DynamicReviewSummaryLabel;
        public ListView DynamicReviewListView;
        public Button DynamicReviewRefreshBtn;
        public Button DynamicReviewWebBtn;
        public Label DynamicReviewDetailLabel;
        public GroupBox BetRecordPanel;
        public Label BetRecordSummaryLabel;
        public ListView BetRecordListView;
        public Button BetRecordRefreshBtn;
        public Button BetRecordExportBtn;
        public Button BetRecordToggleBtn;
        public bool BetRecordShown;
        public bool BetRecordExpanded;
        /// <summary>
        /// Null controls are ignored, so callers can pass controls that were never created.
        /// </summary>
        public void Track(Control control, int baseY) { if (control != null) _tracked.Add(new KeyValuePair<Control, int>(control, baseY)); }
    }

    internal sealed class StatsRowUi
    {
        /// <summary>
        /// A row has its own Mode besides the section's. MainForm compares RowIndex with the
        /// lottery's position count to decide whether a bottom row is active.
        /// </summary>
        public StatsRowMode Mode;
        public int RowIndex;
        public StatsSectionUi Section;
        public DataGridView Grid;
        public Panel ControlPanel;
        public Label PrefixLabel;
        public TextBox NumberBox;
        public TextBox PositionBox;
        public TextBox MidBox;
        public Label IssueLabel;
        public TextBox IssueBox;
        public Button QueryBtn;
        public Label SortedNumbersLabel;
        public TextBox SortedNumbersBox;
        public Label HideCountLabel;
        public TextBox HideCountBox;
        public TextBox HiddenNumbersBox;
        public Button PasteBtn;
        /// <summary>
        /// Auto-switch and position-chase keep matching sets of state: a pending and a displayed
        /// query number, the last processed draw, and the draw at which number mode started. All of
        /// them start at 0 or null.
        /// </summary>
        public int AutoSwitchPendingQueryNum;
        public int AutoSwitchDisplayQueryNum;
        public string AutoSwitchLastProcessedDraw;
        public string AutoSwitchNumberModeStartedDraw;
        public int PosChasePendingQueryNum;
        public int PosChaseDisplayQueryNum;
        public string PosChaseLastProcessedDraw;
        public string PosChaseNumberModeStartedDraw;
        /// <summary>
        /// Per-row dynamic scheme state. DynamicCenterDigitIndex starts at -1 and
        /// DynamicDisplayedEightCodes at an empty string, while the other fields start at 0 or
        /// null.
        /// </summary>
        public int DynamicMissStreak;
        public int[] DynamicSchemeOrder;
        public int DynamicLastCenter;
        public string DynamicLastProcessedDraw;
        public int DynamicCycleCount;
        public int DynamicCenterDigitIndex = -1;
        public string DynamicDisplayedEightCodes = "";
    }
}
