/*
 * Holds the main form's constants, its shared state fields and its start-up and shut-down wiring.
 * The constructor finds the data root, applies a version file, creates the stores on that root,
 * and builds the UI before hooking window events. Load runs settings, licence, cloud, usage and
 * stats-input loading in a fixed order, and only then marks stats inputs as ready. Shown queues
 * the final layout pass and the deferred cloud login prompt. FormClosing saves inputs, layout and
 * settings, then stops cloud sync.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// AppVersion can be replaced at start-up by a valid app_version.txt found in the root
        /// directory.
        /// </summary>
        public const string DefaultAppVersion = "3.0.49";
        public const string DefaultUpdateShareUrl = "https://updates.example/share";

        private const string StatsInputsComboKey = "__combo_index__";
        private const string StatsInputsTabIssueKeyPrefix = "__tab_";
        /// <summary>
        /// 页签内「期数 + 查询」两排区域里两排之间的垂直间距（期号框 / 结果φ / 查询按钮共用）。
        /// </summary>
        private const int StatsFunctionQueryHeaderGap = 4;
        private const int MinRemoteIntervalSeconds = 30;
        private const int MinUserRefreshSeconds = 5;
        private const int DrawPublishDelaySeconds = 3;
        private const int ManualRefreshCooldownSeconds = 15;
        private const int RemoteRetryBaseSeconds = 60;
        private const int RemoteRetryMaxSeconds = 600;

        private const int ListBallSizeDefault = 18;
        private const int ListBallGap = 2;
        private const int ListTrackBallCount = 10;

        private const int StatsColWidth = 42;
        private const int StatsTitleHeight = 18;
        private const int StatsHeaderHeight = 30;
        private const int StatsRowHeight = 42;
        /// <summary>
        /// A linked row is 78 px, leaving 76 px inside the cell border. That is enough for two 18
        /// px text bands plus a 40 px ball band, or for one band split into 60 px of ball area and
        /// a 16 px count strip.
        /// </summary>
        private const int StatsLinkedRowHeight = 78;
        private const int StatsLinkedExtraBandHeight = 18;
        private const int StatsLinkedCountBandHeight = 16;
        private const int StatsLinkedStreakColWidth = 12;
        private const int StatsHeaderGap = 2;
        private const int StatsGridWidth = 422;
        /// <summary>
        /// Row controls start 14 px to the right of the grid's right edge.
        /// </summary>
        private const int StatsCtrlLeft = StatsGridWidth + 14;
        private const int StatsCycleIssueLabelX = 0;
        private const int StatsCycleIssueBoxX = 20;
        private const int StatsCycleQueryBtnX = 72;
        private const int StatsNumberMidBoxX = 62;
        private const int StatsNumberMidBoxWidth = 28;
        /// <summary>
        /// 62+28+2 gives 92, which puts the issue label 2 px after the mid box.
        /// </summary>
        private const int StatsNumberIssueLabelX = StatsNumberMidBoxX + StatsNumberMidBoxWidth + 2;
        private const int StatsNumberIssueBoxX = 110;
        private const int StatsNumberQueryBtnX = 162;
        private const int StatsPrefixLabelX = 0;
        private const int StatsPrefixBoxX = 32;
        private const int StatsIssueLabelX = 74;
        private const int StatsIssueBoxX = 104;
        private const int StatsQueryBtnX = 158;
        private const int StatsCtrlPanelWidth = 200;
        /// <summary>连号等功能查询行：复用 StatsFunc… 前部布局（号码/按键/条数），无「期号:」列</summary>
        private const int StatsFuncNumbersLabelX = 202;
        private const int StatsFuncNumbersLabelWidth = 36;
        private const int StatsFuncNumbersBoxX = 240;
        private const int StatsFuncNumbersBoxWidth = 88;
        private const int StatsFuncCountLabelX = 330;
        private const int StatsFuncCountLabelWidth = 18;
        private const int StatsFuncCountBoxX = 352;
        private const int StatsFuncCountBoxWidth = 28;
        private const int StatsFuncHiddenNumbersBoxX = 386;
        private const int StatsRecentShortNumbersBoxX = 240;
        private const int StatsRecentLongNumbersBoxX = 386;
        private const int StatsFuncHiddenNumbersBoxWidth = 88;
        private const int StatsFuncSmartAiHiddenNumbersBoxWidth = 48;
        private const int StatsFuncPasteBtnX = 438;
        private const int StatsFuncPasteBtnWidth = 40;

        /// <summary>智能预测填码：外接AI输入行高度</summary>
        private const int StatsSmartAiKeyPanelHeight = 26;
        /// <summary>智能预测填码：整条载入条宽度（与中部栏 / 绑 Key 对齐约 x=428..1090）</summary>
        private const int StatsSmartAiKeyPanelWidth = 662;
        private const int StatsSmartAiKeyBoxWidth = 168;
        /// <summary>
        /// The smart AI strip is laid out left to right with 4 px gaps. The status label starts at
        /// 170, paste at 268, the model combo at 320, start at 482, stop at 534, and the query-mode
        /// combo at 586. That combo ends at 658, inside the 662 px panel.
        /// </summary>
        private const int StatsSmartAiKeyStatusX = StatsSmartAiKeyBoxWidth + 2;
        private const int StatsSmartAiKeyStatusWidth = 94;
        private const int StatsSmartAiKeyTagWidth = 116;
        private const int StatsSmartAiPasteBtnX = StatsSmartAiKeyStatusX + StatsSmartAiKeyStatusWidth + 4;
        private const int StatsSmartAiPasteBtnWidth = 48;
        private const int StatsSmartAiModelComboX = StatsSmartAiPasteBtnX + StatsSmartAiPasteBtnWidth + 4;
        private const int StatsSmartAiModelComboWidth = 158;
        private const int StatsSmartAiStartBtnX = StatsSmartAiModelComboX + StatsSmartAiModelComboWidth + 4;
        private const int StatsSmartAiStartBtnWidth = 48;
        private const int StatsSmartAiStopBtnX = StatsSmartAiStartBtnX + StatsSmartAiStartBtnWidth + 4;
        private const int StatsSmartAiStopBtnWidth = 48;
        private const int StatsSmartAiQueryModeComboX = StatsSmartAiStopBtnX + StatsSmartAiStopBtnWidth + 4;
        private const int StatsSmartAiQueryModeComboWidth = 72;
        private const int SmartAiMaxConcurrentRequests = 10;
        private const int AiCaptureRoundDeadlineMs = 40000;
        private const double AiCaptureRetryCutoffSeconds = 38.5;
        private const int AiCaptureParallelWorkers = 5;
        private const int AiCaptureUiRefreshDebounceMs = 400;

        private const int StatsFuncCtrlPanelWidth = 482;
        private const int StatsFunctionQueryGroupPadX = 8;
        private const int StatsFunctionQueryGroupCaptionHeight = 20;
        private const int StatsFunctionQueryGroupPadBottom = 6;
        private const int StatsCtrlPanelHeight = 42;
        private const int StatsFunctionQueryMainRowCount = 10;
        private const int StatsNumberQueryDefaultVisibleRowCount = 3;
        private const int StatsNumberQueryTopRowCount = 46;
        /// <summary>
        /// The function-query header is 26 px high. It holds 16 tab buttons, numbered 0 to 15.
        /// </summary>
        private const int StatsFunctionQueryComboHeight = 26;
        private const int StatsFunctionQueryTabWidthWide = 78;
        private const int StatsFunctionQueryTabWidthNarrow = 60;
        private const int StatsFunctionQuerySaveWidth = 60;
        private const int StatsFunctionQueryTabCount = 16;

        /// <summary>
        /// Index 15 is the last of the 16 function-query tabs.
        /// </summary>
        private const int SmartNumberQueryComboIndex = 15;

        /// <summary>动态号码：进入 Client B 动态工作台时选中的标签页（仅该页需截图、Key 与出号）。</summary>
        private const int DynamicCaptureOnlyFunctionTabIndex = 15;

        /// <summary>5Q880、SC908 各 18 方案（六项基础 + FC3D/PL3 + PL5 各 3 方案）。</summary>
        private const int SmartNumberDeductionTabCount = 18;
        private Timer _smartNumberDeductionStatsTimer;
        private int _smartNumberDeductionStatsFetchGen = 0;
        private SmartNumberServerPrediction _smartNumberServerPrediction;
        private int _smartNumberPredictionFetchGen;
        /// <summary>
        /// One counter per deduction scheme, sized by SmartNumberDeductionTabCount (18).
        /// </summary>
        private int[] _smartNumberRoundMiss3Counts = new int[SmartNumberDeductionTabCount];
        private DateTime _smartNumberLastAutoSwitchUtc = DateTime.MinValue;

        private const int StatsSmartNumberPanelWidth = 840;
        private const int StatsSmartNumberPanelHeight = 212;
        private const int StatsSmartNumberTabRowHeight = 30;
        private const int StatsSmartNumberBottomGap = 24;
        private const int StatsQueryConditionsLeft = 428;
        private const int StatsQueryConditionsWidth = 498;
        private const int StatsSmartNumberPlanPanelWidth = 68;

        private readonly string _rootDir;
        private readonly string _settingsPath;
        private readonly string _statsInputsPath;
        private readonly DrawRecordDatabase _drawDb;
        private readonly DynamicDecisionHistory _dynamicDecisionHistory;
        private readonly BetRecordStore _betRecordStore;
        private readonly DynamicRuntimeStore _dynamicRuntimeStore;
        private readonly SmartNumberPlanBRuntimeStore _smartNumberPlanBStore;
        private SmartNumberPlanBSnapshot _smartNumberPlanBState;
        private string _statsInputsProfileName;
        private bool _statsInputsReady;
        private string _smartNumberPredictionDraw = "";
        private int _smartNumberPredictionSchemeIndex = -1;
        private int _smartNumberPredictionFetchSchemeIndex = -1;
        private string _smartNumberPredictionFetchDraw = "";
        private string _smartNumberPlanBLotteryCode = "";
        private int _smartNumberPlanHoverPreview = -1;
        /// <summary>当前动态工作台所绑彩种（切换时重置号箱填码，避免串方案）。</summary>
        private string _activeDynamicLotteryCode = "";
        /// <summary>动态推进日志：上次档位 diff（ModelHint 传参，不回填 LastTopPickNumbers）。</summary>
        private string _dynamicLastTierChangesForLog = "";
        /// <summary>
        /// These arrays hold ten entries, one per position, like the ten grid columns.
        /// </summary>
        private int[] _aiCaptureOnlyLatestBalls = new int[10];
        private string _aiCaptureOnlyLatestDrawNumber = "";
        private DateTime _aiCaptureRoundStartedUtc = DateTime.MinValue;
        private DateTime _lastDrawDbLoadMtimeUtc = DateTime.MinValue;
        private bool _daySessionWasActive = true;
        private readonly System.Collections.Generic.Dictionary<int, int> _aiCaptureRetryCounts =
            new System.Collections.Generic.Dictionary<int, int>();
        private readonly string[] _aiCaptureLastShownCodes = new string[10];
        private readonly string[] _aiCaptureLastCodeSets = new string[10];
        /// <summary>
        /// The three output-query arrays are parallel and indexed 0 to 2. A binding of -1 means
        /// that window has no tab.
        /// </summary>
        private readonly OutputQueryForm[] _outputQueryForms = new OutputQueryForm[3];
        private readonly bool[] _outputQueryFormsOpen = new bool[3];
        /// <summary>各输出查询窗口绑定的右侧查询页签（-1 表示未绑定）。</summary>
        private readonly int[] _outputQueryTabBindings = new[] { -1, -1, -1 };

        /// <summary>
        /// AddStatsSection appends to this list in the order sections are created.
        /// </summary>
        private readonly System.Collections.Generic.List<StatsSectionUi> _statsSections =
            new System.Collections.Generic.List<StatsSectionUi>();

        private System.Collections.Generic.List<DrawRecord> _lastSessionRecords = new System.Collections.Generic.List<DrawRecord>();
        private System.Collections.Generic.List<DrawRecord> _allDrawRecords = new System.Collections.Generic.List<DrawRecord>();
        private string _lastAppliedUiLotteryCode = "";
        private string _lastAppliedUiDrawNumber = "";
        private int _lastAppliedUiRecordCount = -1;

        private readonly System.Collections.Generic.Dictionary<string, SmartAiPredictResult> _smartAiCache =
            new System.Collections.Generic.Dictionary<string, SmartAiPredictResult>();
        private readonly System.Collections.Generic.HashSet<string> _smartAiInflight =
            new System.Collections.Generic.HashSet<string>();
        private string _smartAiCacheDrawKey = "";
        private string _dynamicStatusDrawKey = "";
        private string _dynamicSharedLastProcessedDraw = "";
        private int[] _dynamicSharedSchemeOrder;
        private int _dynamicSharedCycleCount;
        private int[] _dynamicSharedHitCounts;
        private int _dynamicSharedLastHitCount;
        private int _dynamicSharedLastTrackCount;
        private int _smartMonitorLastHitCount;
        private int _smartMonitorLastTrackCount;
        private bool _smartMonitorExternalApplied;
        private IntPtr _boundExternalWindowHandle = IntPtr.Zero;
        private readonly System.Collections.Generic.List<ExternalSchemeRow>[] _smartMonitorLastSchemeRows =
            new System.Collections.Generic.List<ExternalSchemeRow>[3];
        private string _smartMonitorLastSyncKey = "";
        private readonly System.Collections.Generic.Queue<System.Collections.Generic.List<SmartAiBatchRequest>> _smartAiPendingQueue =
            new System.Collections.Generic.Queue<System.Collections.Generic.List<SmartAiBatchRequest>>();
        private readonly object _smartAiQueueLock = new object();
        private readonly System.Collections.Generic.Dictionary<int, string> _smartAiNumberBoxBackup =
            new System.Collections.Generic.Dictionary<int, string>();
        private readonly System.Collections.Generic.Dictionary<int, string> _dynamicAiPositionCodes =
            new System.Collections.Generic.Dictionary<int, string>();
        private string _dynamicAiCodesDrawKey = "";
        private readonly System.Collections.Generic.List<string> _dynamicLogLines = new System.Collections.Generic.List<string>();
        private DateTime _smartAiLastStatusUpdateUtc = DateTime.MinValue;

        /// <summary>
        /// Field initialisers cannot use instance members, so the default tab issue counts come
        /// from a static factory.
        /// </summary>
        private readonly string[][] _functionQueryTabIssueCounts = CreateDefaultFunctionQueryTabIssueCounts();

        private System.Collections.Generic.List<DrawRecord> _listDisplayRecords = new System.Collections.Generic.List<DrawRecord>();

        private System.Collections.Generic.HashSet<int> _linkedQueryHighlightNumbers = new System.Collections.Generic.HashSet<int>();
        private System.Collections.Generic.HashSet<long> _linkedQueryHighlightCells = new System.Collections.Generic.HashSet<long>();

        private System.Collections.Generic.List<ProfileConfig> _profiles = new System.Collections.Generic.List<ProfileConfig>();
        private DateTime _lastRemoteSync = DateTime.MinValue;
        private string _lastFetchSourceLabel = "";
        private DateTime _lastRemoteAttempt = DateTime.MinValue;
        private DateTime _lastManualRefresh = DateTime.MinValue;
        private DateTime _nextRemoteAttempt = DateTime.MinValue;

        private ComboBox _profileCombo;
        private Button _refreshBtn;
        private TextBox _domainBox;
        private Button _loginBtn;
        private Button _listToggleBtn;
        private CheckBox _autoRefreshBox;
        private Button _personalBackendBtn;
        /// <summary>下注登记开关（本次运行内生效；供「投注记录」窗口读取判断对接启用与否）</summary>
        private bool _betRecordUnlocked;
        private Label _smartNumberCodeCountLabel;
        private TextBox _smartNumberCodeCountBox;
        private bool _suppressSmartNumberCodeCountChanged;
        private Button _settingsBtn;
        private Button _outputBtn;
        private Button _rulesBtn;
        private Panel _aiCaptureOnlyInputPanel;
        private TextBox _aiCaptureOnlyKeyBox;
        private Button _aiCaptureOnlyPasteBtn;
        private Label _aiCaptureOnlyKeyLabel;
        private Label _aiCaptureOnlyKeyVerifiedLabel;
        private Label _aiCaptureOnlyIssueLabel;
        private TextBox _aiCaptureOnlyIssueBox;
        private Label _aiCaptureOnlyModelLabel;
        private ComboBox _aiCaptureOnlyModelCombo;
        private Button _aiCaptureOnlyStartStopBtn;
        private Label _aiCaptureOnlySharedCodesLabel;
        private Panel _aiCaptureOnlyLatestDrawPanel;
        private Label _aiCaptureOnlyLatestDrawNumberLabel;
        private Panel _aiCaptureOnlyLatestDrawBallsPanel;
        private Font _aiCaptureOnlyLatestBallFont;
        private bool _aiCaptureOnlyModelComboInternalChange;
        private bool _aiCaptureOnlyPredictRunning;
        private bool _aiCaptureRefreshPending;
        private Timer _aiCaptureRefreshDebounceTimer;
        private bool _aiCaptureDeadlineFillActive;
        private Timer _aiCaptureDeadlineTimer;
        private Panel _aiCaptureOnlyPosPanel;
        private Label[] _aiCaptureOnlyPosTitleLabels;
        private Label[] _aiCaptureOnlyPosValueLabels;
        private ListView _listView;
        private Panel _leftPanel;
        private Rectangle? _lastNormalWindowBounds;
        private Panel _statsScroll;
        private StatsSectionUi _numberQuerySection;
        private StatsSectionUi _positionSection;

        private int _statsScrollContentHeight;

        private Font _statsCycleNumFont;
        private Font _statsCycleCountFont;
        private Font _statsLinkedStreakFont;
        private Font _statsLinkedCountFont;
        private Font _statsLinkedBallNumFont;
        private Font _statsHeaderFont;
        private Font _listBallFont;
        private Font _statsFunctionQueryTabFont;
        private Font _statsFunctionQueryTabFontSelected;
        private ToolStripStatusLabel _statusLabel;
        private Timer _timer;
        private AppSettings _appSettings;
        private bool _busy;
        private bool _suppressDynamicHideCountSync;
        private int _remoteFailureCount;
        private bool _remoteRefreshPending;
        private UsageReporter _usageReporter;
        private CloudSyncService _cloudSyncService;
        private IncomingDataWatcher _importWatcher;
        private ToolStripStatusLabel _cloudSyncStatusLabel;
        private Timer _usageHeartbeatTimer;
        private Timer _licenseCheckTimer;
        private int _licenseOnlineRefreshBusy;
        private bool _smartAiPredictEnabled;
        private int _smartAiPredictTargetCount;
        private int _smartAiPredictFailCount;
        private int _smartAiPredictGeneration;
        private int _smartAiActiveWorkers;
        private bool _smartAiModelComboInternalChange;
        private bool _smartAiQueryModeComboInternalChange;
        private bool _smartAiPredictSchedulePosted;
        private bool _syncingTabIssueCounts;
        private bool _smartAiKeyVerified;
        private bool _dynamicAiRanking;
        private int _dynamicAiRankEpoch;
        private int _dynamicAiRankSerial;
        private SchemeArena.RankResult _arenaRankResult;
        private SchemeArena.SchemeKind? _listStickySchemeKind;
        private int[] _listStickyDynamicOrder;
        private int _listStickyFullHitCount;
        private int _listStickyHit9PlusCount;
        private int _listStickyHit8PlusCount;
        private int _listStickyPickSerial;
        private bool _listStickyPickRunning;
        private int _listStickyConsecutiveMiss;
        private SmartAiDynamicRankResult _dynamicLastAiRankResult;
        private int[] _dynamicLastLocalSchemeOrder;
        private int[] _dynamicLastLocalHitCounts;
        private readonly string _dynamicRuntimeLogPath;
        /// <summary>
        /// Upper bound on kept dynamic log lines.
        /// </summary>
        private const int DynamicLogMaxLines = 50;
        private bool _startupWorkStarted;
        private bool _cloudLoginPromptShowing;
        private bool _pendingCloudLoginPrompt;
        private bool _cloudSyncRuntimeStarted;
        private bool _licenseAllowed;
        private string _licenseReason = "";
        private bool _usageSkipProfileTelemetry;
        private Button _clientBAiSmartTabBtn;
        private Button _clientBAiDeduceTabBtn;
        private Button _clientBTopAiSmartBtn;
        private Button _clientBTopAiDeduceBtn;
        private Panel _topToolbarPanel;
        private const int SmartAiTopSearchRowCount = 3;
        private const int DynamicNumberShowCount = 8;
        private const int BaselineTopPickCount = 2;
        private const int StatsTopBottomSectionGap = 28;
        private const int StatsDynamicRulePanelHeight = 232;
        private const int StatsDynamicRulePanelWidth = 868;
        private const int StatsDynamicReviewPanelHeight = 176;
        private const int StatsBetRecordPanelExpandedHeight = 262;
        private const int StatsBetRecordPanelCollapsedHeight = 40;
        private const float StatsBetRecordListFontSize = 8.25f;
        private const int StatsBetRecordRowHeight = 18;
        private const int StatsBetRecordVisibleRows = 10;
        private const int StatsBetRecordListHeight = 202;
        private const int StatsSmartMonitorPanelHeight = 76;
        private const int StatsSmartMonitorSchemePanelHeight = 292;
        private const int SmartMonitorSchemeColumnCount = 3;
        private const int SmartMonitorSchemeRowHeight = 20;
        private const int SmartMonitorSchemeHeaderHeight = 22;

        private const int DynamicCaptureTabIndex = 13;

        /// <summary>
        /// Order matters here. The root directory is resolved first because every path and store is
        /// built on it. The version is applied before the title reads AppVersion. BuildUi runs
        /// before event hooks that touch its controls.
        /// </summary>
        public MainForm()
        {
            _rootDir = ResolveRootDir();
            ApplyLocalAppVersion(_rootDir);
            AppDataStore.EnsureReady(_rootDir);
            // Settings and stats inputs both live under config/config beneath the root, the same
            // place ResolveRootDir probes.
            _settingsPath = Path.Combine(_rootDir, "config", "config", "settings.json");
            _statsInputsPath = Path.Combine(_rootDir, "config", "config", "stats_inputs.json");
            _dynamicRuntimeLogPath = AppDataStore.DynamicRuntimeLogPath(_rootDir);
            _drawDb = new DrawRecordDatabase(_rootDir);
            _dynamicDecisionHistory = new DynamicDecisionHistory(_rootDir);
            _betRecordStore = new BetRecordStore(_rootDir);
            _dynamicRuntimeStore = new DynamicRuntimeStore(_rootDir);
            _smartNumberPlanBStore = new SmartNumberPlanBRuntimeStore(_rootDir);

            Text = "号码监测 " + AppVersion;
            Size = new Size(1000, 720);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9f);

            BuildUi();
            ApplyAppIcon();

            // On minimise, EnsureOutputQueryFormsStayVisible is queued with BeginInvoke, so it
            // runs after the resize has been processed.
            Resize += (sender, args) =>
            {
                if (WindowState == FormWindowState.Minimized)
                    BeginInvoke(new Action(EnsureOutputQueryFormsStayVisible));
            };
            ResizeEnd += (sender, args) => RememberNormalWindowBounds();
            Move += (sender, args) => RememberNormalWindowBounds();

            // Persisted settings are loaded before the licence, cloud and usage services start.
            // Stats inputs are loaded before the layout pass and the restore of dynamic state.
            // _statsInputsReady is set only after all of these have run.
            Load += (sender, args) =>
            {
                LoadSettings();
                RefreshClientLicenseStatus();
                StartLicenseMonitor();
                InitCloudSync();
                InitUsageReporter();
                LoadStatsInputs(false);
                FinalizeStartupUiLayout();
                TryRestoreDynamicRuntimeState();
                EnsureDynamicProgressionEnabled();
                var profile = CurrentProfile();
                // The profile name stays null when no current profile exists.
                _statsInputsProfileName = profile != null ? profile.Name : null;
                _statsInputsReady = true;
            };
            // Both steps are queued so they run after the form is shown. FinalizeStartupUiLayout
            // then runs a second time, after the call made during Load.
            Shown += (sender, args) =>
            {
                BeginInvoke(new Action(FinalizeStartupUiLayout));
                BeginInvoke(new Action(CompleteDeferredCloudLoginPrompt));
            };
            // Shutdown order: usage exit report, stats inputs, window layout capture, settings
            // save, then cloud sync stop. The layout is captured before SaveSettings is called.
            FormClosing += (sender, args) =>
            {
                TrackUsage("app_exit", -1, null, null);
                SaveStatsInputs(false);
                CapturePersistedWindowLayout();
                SaveSettings();
                if (_cloudSyncService != null)
                    _cloudSyncService.Stop();
            };
        }

        /// <summary>
        /// Returns the application directory if it holds config/config/settings.json, otherwise its
        /// parent if the parent holds that file. If neither does, the application directory is
        /// returned. This lets a build run from one folder below the data folder.
        /// </summary>
        private static string ResolveRootDir()
        {
            // Trailing separators are trimmed so Directory.GetParent returns the real parent. With
            // a trailing slash it would return the same folder.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            if (File.Exists(Path.Combine(baseDir, "config", "config", "settings.json")))
                return baseDir;

            DirectoryInfo parent = Directory.GetParent(baseDir);
            if (parent != null && File.Exists(Path.Combine(parent.FullName, "config", "config", "settings.json")))
                return parent.FullName;

            return baseDir;
        }

        private static void ApplyLocalAppVersion(string rootDir)
        {
            try
            {
                // A null root becomes "", so the path is resolved against the current directory.
                string versionPath = Path.Combine(rootDir ?? "", "app_version.txt");
                if (!File.Exists(versionPath))
                    return;

                string version = (File.ReadAllText(versionPath, Encoding.UTF8) ?? "").Trim();
                if (string.IsNullOrEmpty(version))
                    return;

                if (Regex.IsMatch(version, "^\\d+(\\.\\d+){1,3}$"))
                    AppVersion = version;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks for assets/fileName next to the executable, then under the parent folder. If
        /// neither exists, the local path is returned anyway, so callers must check that the file
        /// exists.
        /// </summary>
        private static string ResolveAssetPath(string fileName)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string localPath = Path.Combine(baseDir, "assets", fileName);
            if (File.Exists(localPath))
                return localPath;

            DirectoryInfo parent = Directory.GetParent(baseDir);
            if (parent != null)
            {
                string parentPath = Path.Combine(parent.FullName, "assets", fileName);
                if (File.Exists(parentPath))
                    return parentPath;
            }
            return localPath;
        }

        /// <summary>
        /// Any failure to load the icon is ignored, and the form keeps its default icon.
        /// </summary>
        private void ApplyAppIcon()
        {
            try
            {
                string iconPath = ResolveAssetPath("app_icon.ico");
                if (File.Exists(iconPath))
                    Icon = new Icon(iconPath);
            }
            catch
            {
            }
        }
    }
}
