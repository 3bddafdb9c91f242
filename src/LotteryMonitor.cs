/*
 * Provides the activation dialog, the on-disk data folder with its one-time migration of older
 * files, and the settings model read from JSON text. The dialog passes the entered code to
 * LicenseService.Activate and closes with OK only when the returned status allows use.
 * AppDataStore builds most of its paths from the root directory's data subfolder and hands two off
 * to other stores. EnsureReady should run before anything writes there, so the folder exists and
 * older files have been copied in. AppSettings.Load reads each key by pattern matching rather than
 * a JSON parser, clamps numeric ranges, maps older keys and array shapes onto the current ones,
 * and also sets the static SmartAiClient.ApiUrl as a side effect.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace LotteryMonitor {
    /// <summary>
    /// Modal dialog that asks for an activation code. The caller reads DialogResult: OK only after
    /// a successful activation, Cancel when the exit button is pressed.
    /// </summary>
    internal sealed class ActivationForm : Form {
        /// <summary>
        /// Stored as "" when null, so Activate never receives a null base URL or client id.
        /// </summary>
        private readonly string _usageBaseUrl;
        private readonly string _clientId;
        private readonly TextBox _codeBox;
        private readonly Label _hintLabel;

        public ActivationForm(string usageBaseUrl, string clientId, string reason) {
            _usageBaseUrl = usageBaseUrl ?? "";
            _clientId = clientId ?? "";
            Text = "软件激活";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 220);
            Font = new Font("Microsoft YaHei UI", 9f);

            var hint = new Label {
                Text = "本软件限时使用，请输入后台生成的激活码",
                Location = new Point(16, 12),
                Size = new Size(390, 20),
                ForeColor = Color.FromArgb(60, 70, 85)
            };
            // Shows the caller's reason, or a default message when none is given. TryActivate
            // later reuses this label for validation and server feedback, which is why it is kept
            // as a field.
            _hintLabel = new Label {
                Text = string.IsNullOrWhiteSpace(reason) ? "当前客户端尚未激活或授权已到期" : reason,
                Location = new Point(16, 36),
                Size = new Size(390, 36),
                ForeColor = Color.FromArgb(180, 60, 40)
            };
            var codeLab = new Label { Text = "激活码", Location = new Point(16, 78), AutoSize = true };
            _codeBox = new TextBox {
                Location = new Point(16, 98),
                Size = new Size(388, 24),
                Font = new Font("Consolas", 10f)
            };
            var activateBtn = new Button { Text = "激活", Location = new Point(16, 140), Size = new Size(88, 30) };
            var cancelBtn = new Button { Text = "退出", Location = new Point(112, 140), Size = new Size(88, 30) };
            // Activation runs inside the click handler, so the dialog waits for
            // LicenseService.Activate to return before it responds again.
            activateBtn.Click += (a, b) => TryActivate();
            cancelBtn.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(hint);
            Controls.Add(_hintLabel);
            Controls.Add(codeLab);
            Controls.Add(_codeBox);
            Controls.Add(activateBtn);
            Controls.Add(cancelBtn);
            // Makes Enter in the code box trigger TryActivate, just as clicking the activate
            // button does.
            AcceptButton = activateBtn;
        }

        /// <summary>
        /// Checks the code locally, then asks LicenseService whether it grants use. The dialog
        /// closes only on success; every failure leaves it open with a message so the user can
        /// retry.
        /// </summary>
        private void TryActivate() {
            string code = (_codeBox.Text ?? "").Trim();
            // Trimmed codes shorter than 8 characters are rejected without any call, so an empty
            // box or a stray space never reaches the service.
            if (code.Length < 8) {
                _hintLabel.Text = "请输入完整激活码";
                return;
            }
            LicenseStatus r = LicenseService.Activate(_usageBaseUrl, _clientId, code);
            if (r.Allowed) {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Prefers the reason returned by the service. A blank reason falls back to a generic
            // failure text.
            _hintLabel.Text = string.IsNullOrWhiteSpace(r.Reason) ? "激活失败，请检查激活码" : r.Reason;
        }
    }

    /// <summary>
    /// Central naming for the persisted files. Everything lives under "&lt;root&gt;/data", and
    /// older files found under config folders are copied there once.
    /// </summary>
    internal static class AppDataStore {
        public const string FolderName = "data";
        public const string ImportFolderName = "import";
        public const string ReadmeFileName = "README.txt";
        public const string LastSyncFileName = "last_sync.json";
        public const string DynamicRuntimeLogFileName = "dynamic_runtime.log";
        public const string DecisionHistoryFileName = "decision_history.jsonl";
        public const string BetRecordsFilePrefix = "bet_records_";

        /// <summary>
        /// A null root becomes "", which yields the relative path "data", resolved against the
        /// process's current directory.
        /// </summary>
        public static string GetDataDirectory(string rootDir) {
            return System.IO.Path.Combine(rootDir ?? "", FolderName);
        }

        public static string DrawDbPath(string rootDir, string lotteryCode) {
            // Each lottery code gets its own database file. A null code maps to "UNKNOWN.db", so
            // callers still get a usable path.
            return System.IO.Path.Combine(GetDataDirectory(rootDir), (lotteryCode ?? "UNKNOWN") + ".db");
        }

        public static string LastSyncPath(string rootDir) {
            return System.IO.Path.Combine(GetDataDirectory(rootDir), LastSyncFileName);
        }

        public static string DynamicRuntimeLogPath(string rootDir) {
            return System.IO.Path.Combine(GetDataDirectory(rootDir), DynamicRuntimeLogFileName);
        }

        public static string DecisionHistoryPath(string rootDir) {
            return System.IO.Path.Combine(GetDataDirectory(rootDir), DecisionHistoryFileName);
        }

        public static string BetRecordsPath(string rootDir, string lotteryCode) {
            return BetRecordStore.GetFilePath(rootDir, lotteryCode);
        }

        public static string DynamicRuntimeStatePath(string rootDir, string lotteryCode) {
            return DynamicRuntimeStore.GetStatePath(rootDir, lotteryCode);
        }

        /// <summary>
        /// Order matters here. The folder is created first because File.Copy during migration and
        /// the README write both need it to exist. Migration then runs before the README check, and
        /// the incoming-data folders are set up last.
        /// </summary>
        public static void EnsureReady(string rootDir) {
            string dataDir = GetDataDirectory(rootDir);
            if (!System.IO.Directory.Exists(dataDir))
                System.IO.Directory.CreateDirectory(dataDir);
            MigrateLegacyData(rootDir, dataDir);
            EnsureReadme(dataDir);
            IncomingDataWatcher.EnsureFolders(rootDir);
        }

        /// <summary>
        /// Older database locations, checked in this order. Because migration never overwrites, a
        /// file found in config/config/database wins over a file of the same name in
        /// config/database.
        /// </summary>
        private static readonly string[] LegacyDatabaseRelativePaths = new string[] {
            System.IO.Path.Combine("config", "config", "database"),
            System.IO.Path.Combine("config", "database")
        };

        /// <summary>
        /// Copies, rather than moves, legacy files into the data folder, so the originals stay
        /// where they were. It is skipped entirely when rootDir is null or empty, even though
        /// EnsureReady has already created a relative data folder in that case.
        /// </summary>
        private static void MigrateLegacyData(string rootDir, string dataDir) {
            if (string.IsNullOrEmpty(rootDir)) return;
            foreach (string rel in LegacyDatabaseRelativePaths) {
                string legacyDir = System.IO.Path.Combine(rootDir, rel);
                if (!System.IO.Directory.Exists(legacyDir)) continue;
                MigrateFileIfMissing(System.IO.Path.Combine(legacyDir, LastSyncFileName), System.IO.Path.Combine(dataDir, LastSyncFileName));
                foreach (string db in System.IO.Directory.GetFiles(legacyDir, "*.db")) {
                    MigrateFileIfMissing(db, System.IO.Path.Combine(dataDir, System.IO.Path.GetFileName(db)));
                }
            }
            // The runtime log is likewise checked first under config/config and then under config.
            // Only the first one found is copied, because the second copy sees that the target
            // already exists.
            MigrateFileIfMissing(
                System.IO.Path.Combine(rootDir, "config", "config", DynamicRuntimeLogFileName),
                System.IO.Path.Combine(dataDir, DynamicRuntimeLogFileName));
            MigrateFileIfMissing(
                System.IO.Path.Combine(rootDir, "config", DynamicRuntimeLogFileName),
                System.IO.Path.Combine(dataDir, DynamicRuntimeLogFileName));
        }

        /// <summary>
        /// Copies only when the source exists and the target does not, so data already in the data
        /// folder is never replaced. Any I/O error is swallowed, which leaves that file unmigrated
        /// without stopping startup.
        /// </summary>
        private static void MigrateFileIfMissing(string sourcePath, string targetPath) {
            try {
                if (!System.IO.File.Exists(sourcePath) || System.IO.File.Exists(targetPath)) return;
                System.IO.File.Copy(sourcePath, targetPath, false);
            } catch { }
        }

        /// <summary>
        /// Writes the README only when it is missing, so the retention day counts in it are the
        /// values at first creation and are not updated later. Failures are ignored.
        /// </summary>
        private static void EnsureReadme(string dataDir) {
            try {
                string readme = System.IO.Path.Combine(dataDir, ReadmeFileName);
                if (System.IO.File.Exists(readme)) return;
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("号码监测 — 数据目录");
                sb.AppendLine();
                sb.AppendLine("本文件夹存放软件运行产生的全部持久化数据，请勿随意删除或移动。");
                sb.AppendLine();
                sb.AppendLine("文件说明：");
                sb.AppendLine("  *.db                 各彩种开奖号码缓存");
                sb.AppendLine("  last_sync.json       各彩种最后同步时间");
                sb.AppendLine("  dynamic_runtime.log  动态捕捉运行文本日志");
                sb.AppendLine("  decision_history.jsonl  每期结构化决策历史（供分析与改进）");
                sb.AppendLine("  bet_records_*.jsonl     各彩种每期每位置 8 码下注与判中记录");
                sb.AppendLine("  dynamic_runtime_*.json  各彩种动态捕捉循环状态");
                sb.AppendLine("  以上日志与决策历史自动保留 " + DataLogRetention.RetentionDays + " 天；开奖缓存同保留 " + DrawRecordDatabase.RetentionDays + " 天");
                sb.AppendLine();
                sb.AppendLine("备份建议：定期复制整个 data 文件夹即可保留全部历史。");
                // UTF-8 without a byte-order mark.
                System.IO.File.WriteAllText(readme, sb.ToString(), new System.Text.UTF8Encoding(false));
            } catch { }
        }
    }

    /// <summary>
    /// Settings model filled by Load. The field initializers only matter for instances built
    /// directly, because Load assigns every field it reads from the JSON or from its own defaults.
    /// </summary>
    internal sealed class AppSettings {
        public string SelectedProfile;
        public string ServerUrl;
        public string AccessToken;
        public string LoginUrl;
        public bool AutoRefresh;
        public bool ShowDrawListOnStartup;
        public bool[] FunctionQueryTabVisible;
        public int[] OutputQueryWindowTabs;
        public string SmartAiApiKey;
        public string SmartAiProvider;
        public string SmartAiModel;
        public string SmartAiDoubaoTier;
        public string SmartAiDoubaoLiteEp;
        public string SmartAiDoubaoProEp;
        /// <summary>
        /// Default capture issue used when the key is missing. Load also restores it when the
        /// stored value is blank.
        /// </summary>
        public string AiCaptureIssue = "40";
        public string SmartAiQueryMode;
        public string UpdateShareUrl;
        public string UpdatePassword;
        public bool UsageTelemetryEnabled;
        public string UsageClientId;
        public string MachineId;
        public string CloudUsername;
        public bool SkipCloudLogin;
        public string UsageServerUrl;
        public string MonitorConfigUrl;
        public string UpdateManifestUrl;
        public string WebsiteBaseUrl;
        public string AdminPassword;
        public int[] DynamicBefore;
        public int[] DynamicAfter;
        public bool DynamicContinueOnMiss;
        public bool DynamicContinueOnHit;
        public bool DynamicResetOnTopTierMiss = true;
        public bool DynamicTierBoost = true;
        public string BoundWindowTitle;
        public string BoundWindowClass;
        public bool SmartMonitorEnabled;
        public int SmartNumberSchemeIndex;
        public int SmartNumberSwitchMinutes;
        public int SmartNumberMissSwitchCount = 1;
        public int SmartNumberCodeCount = 8;
        public int SmartNumberRulePlan;
        public bool UiDynamicCaptureOnly;
        public string WindowGeometry;
        public int PaneSashX = 420;
        public bool DynamicAiControlAll;
        public bool DynamicArenaEnabled = true;
        public bool DynamicListSchemeStickEnabled = true;
        /// <summary>
        /// Inclusive bounds that Load clamps the evaluation and run period counts into.
        /// </summary>
        public const int DynamicSchemeEvalPeriodsMin = 1;
        public const int DynamicSchemeEvalPeriodsMax = 120;
        public const int DynamicSchemeRunPeriodsMin = 1;
        public const int DynamicSchemeRunPeriodsMax = 120;
        public int DynamicSchemeEvalPeriods = 5;
        public int DynamicSchemeRunPeriods = 10;
        public int[] DynamicRuntimeSchemeOrder;
        public int DynamicRuntimeCycleCount;
        public string DynamicRuntimeLastDraw;
        public int[] DynamicRuntimeMissStreaks;
        public int[] DynamicRuntimeHitCounts;
        /// <summary>
        /// Number of schemes in the before/after pools. GetSchemeCategory clamps indexes to 0..7
        /// with this value.
        /// </summary>
        public const int DynamicSchemePoolCount = 8;
        public const int DynamicTierSlotCount = 3;
        public const int SchemeCategoryBalanced = 0;
        public const int SchemeCategoryForward = 1;
        public const int SchemeCategoryBackward = 2;

        /// <summary>
        /// Parses a settings JSON string field by field. Missing keys fall back to the defaults
        /// passed to the JsonHelper getters. Numeric values are clamped into fixed ranges, and
        /// older keys and array shapes are translated. A null json goes through the same calls, and
        /// the local helpers treat it as "".
        /// </summary>
        public static AppSettings Load(string json) {
            var s = new AppSettings();
            s.SelectedProfile = JsonHelper.GetString(json, "selected_profile", "");
            s.ServerUrl = JsonHelper.GetString(json, "server_url", "");
            s.AccessToken = JsonHelper.GetString(json, "access_token", "");
            s.LoginUrl = JsonHelper.GetString(json, "login_url", "");
            s.AutoRefresh = JsonHelper.GetBool(json, "auto_refresh", true);
            s.ShowDrawListOnStartup = JsonHelper.GetBool(json, "show_draw_list_on_startup", false);
            s.FunctionQueryTabVisible = LoadFunctionQueryTabVisible(json);
            s.OutputQueryWindowTabs = LoadOutputQueryWindowTabs(json);
            s.SmartAiApiKey = JsonHelper.GetString(json, "smart_ai_api_key", "");
            s.AiCaptureIssue = JsonHelper.GetString(json, "ai_capture_issue", "40");
            if (string.IsNullOrWhiteSpace(s.AiCaptureIssue)) s.AiCaptureIssue = "40";
            s.SmartAiProvider = JsonHelper.GetString(json, "smart_ai_provider", "deepseek");
            s.SmartAiModel = JsonHelper.GetString(json, "smart_ai_model", "deepseek-v4-flash");
            s.SmartAiDoubaoTier = JsonHelper.GetString(json, "smart_ai_doubao_tier", "lite");
            s.SmartAiDoubaoLiteEp = JsonHelper.GetString(json, "smart_ai_doubao_lite_ep", "");
            s.SmartAiDoubaoProEp = JsonHelper.GetString(json, "smart_ai_doubao_pro_ep", "");
            s.SmartAiQueryMode = SmartAiClient.NormalizeQueryMode(JsonHelper.GetString(json, "smart_ai_query_mode", "position"));
            // A static assignment on SmartAiClient, so loading settings changes shared client
            // state as well as building this object.
            SmartAiClient.ApiUrl = JsonHelper.GetString(json, "smart_ai_api_url", "");
            s.UpdateShareUrl = JsonHelper.GetString(json, "update_share_url", "https://share.example/updates");
            s.UpdatePassword = JsonHelper.GetString(json, "update_password", "");
            s.UsageTelemetryEnabled = JsonHelper.GetBool(json, "usage_telemetry_enabled", true);
            s.UsageClientId = JsonHelper.GetString(json, "usage_client_id", "");
            s.MachineId = JsonHelper.GetString(json, "machine_id", "");
            s.CloudUsername = JsonHelper.GetString(json, "cloud_username", "");
            s.SkipCloudLogin = JsonHelper.GetBool(json, "skip_cloud_login", false);
            s.UsageServerUrl = JsonHelper.GetString(json, "usage_server_url", "");
            s.MonitorConfigUrl = JsonHelper.GetString(json, "monitor_config_url", "");
            s.UpdateManifestUrl = JsonHelper.GetString(json, "update_manifest_url", "");
            s.WebsiteBaseUrl = JsonHelper.GetString(json, "website_base_url", "");
            s.AdminPassword = JsonHelper.GetString(json, "admin_password", "");
            s.DynamicBefore = LoadDynamicSchemePoolArray(json, "dynamic_before", CreateDefaultDynamicBefore());
            s.DynamicAfter = LoadDynamicSchemePoolArray(json, "dynamic_after", CreateDefaultDynamicAfter());
            s.DynamicContinueOnMiss = JsonHelper.GetBool(json, "dynamic_continue_on_miss", true);
            s.DynamicContinueOnHit = JsonHelper.GetBool(json, "dynamic_continue_on_hit", true);
            s.DynamicResetOnTopTierMiss = JsonHelper.GetBool(json, "dynamic_reset_on_top_tier_miss", true);
            // The newer key wins. When it is absent, the value of the older dynamic_tier2_boost
            // key is used as its default, and true is used if neither key exists.
            s.DynamicTierBoost = JsonHelper.GetBool(json, "dynamic_tier_boost",
                JsonHelper.GetBool(json, "dynamic_tier2_boost", true));
            s.BoundWindowTitle = JsonHelper.GetString(json, "bound_window_title", "");
            s.BoundWindowClass = JsonHelper.GetString(json, "bound_window_class", "");
            s.SmartMonitorEnabled = JsonHelper.GetBool(json, "smart_monitor_enabled", true);
            s.SmartNumberSchemeIndex = JsonHelper.GetInt(json, "smart_number_scheme_index", 0);
            if (s.SmartNumberSchemeIndex < 0) s.SmartNumberSchemeIndex = 0;
            // Older files have no "smart_number_deduction_tabs" key anywhere in the text. For
            // them, indexes 0..7 are shifted into 10..17. For example, a stored 3 becomes 13
            // without that key but stays 3 with it. Stored 8 or 9 are left as they are, and
            // anything above 17 is capped at 17.
            if (s.SmartNumberSchemeIndex <= 7 && (json ?? "").IndexOf("\"smart_number_deduction_tabs\"", StringComparison.OrdinalIgnoreCase) < 0)
                s.SmartNumberSchemeIndex += 10;
            if (s.SmartNumberSchemeIndex > 17) s.SmartNumberSchemeIndex = 17;
            // A -1 default separates "not set by the new key" from a real 0. In that case the
            // older smart_number_stats_minutes key is read instead. The result is clamped to
            // 0..180.
            s.SmartNumberSwitchMinutes = JsonHelper.GetInt(json, "smart_number_switch_minutes", -1);
            if (s.SmartNumberSwitchMinutes < 0) s.SmartNumberSwitchMinutes = JsonHelper.GetInt(json, "smart_number_stats_minutes", 0);
            if (s.SmartNumberSwitchMinutes < 0) s.SmartNumberSwitchMinutes = 0;
            if (s.SmartNumberSwitchMinutes > 180) s.SmartNumberSwitchMinutes = 180;
            s.SmartNumberMissSwitchCount = JsonHelper.GetInt(json, "smart_number_miss_switch_count", 1);
            if (s.SmartNumberMissSwitchCount < 0) s.SmartNumberMissSwitchCount = 0;
            if (s.SmartNumberMissSwitchCount > 20) s.SmartNumberMissSwitchCount = 20;
            s.SmartNumberCodeCount = JsonHelper.GetInt(json, "smart_number_code_count", 8);
            if (s.SmartNumberCodeCount < 1) s.SmartNumberCodeCount = 1;
            if (s.SmartNumberCodeCount > 8) s.SmartNumberCodeCount = 8;
            s.SmartNumberRulePlan = JsonHelper.GetInt(json, "smart_number_rule_plan", 0);
            if (s.SmartNumberRulePlan < 0) s.SmartNumberRulePlan = 0;
            if (s.SmartNumberRulePlan > 1) s.SmartNumberRulePlan = 1;
            s.UiDynamicCaptureOnly = JsonHelper.GetBool(json, "ui_dynamic_capture_only", false);
            s.WindowGeometry = JsonHelper.GetString(json, "window_geometry", "");
            // Only a lower bound of 200 is enforced. Large values pass through unchanged.
            s.PaneSashX = JsonHelper.GetInt(json, "pane_sash_x", 420);
            if (s.PaneSashX < 200) s.PaneSashX = 200;
            s.DynamicAiControlAll = JsonHelper.GetBool(json, "dynamic_ai_control_all", true);
            s.DynamicArenaEnabled = JsonHelper.GetBool(json, "dynamic_arena_enabled", true);
            s.DynamicListSchemeStickEnabled = JsonHelper.GetBool(json, "dynamic_list_scheme_stick_enabled", true);
            s.DynamicSchemeEvalPeriods = JsonHelper.GetInt(json, "dynamic_scheme_eval_periods", 5);
            if (s.DynamicSchemeEvalPeriods < DynamicSchemeEvalPeriodsMin)
                s.DynamicSchemeEvalPeriods = DynamicSchemeEvalPeriodsMin;
            if (s.DynamicSchemeEvalPeriods > DynamicSchemeEvalPeriodsMax)
                s.DynamicSchemeEvalPeriods = DynamicSchemeEvalPeriodsMax;
            s.DynamicSchemeRunPeriods = JsonHelper.GetInt(json, "dynamic_scheme_run_periods", 10);
            if (s.DynamicSchemeRunPeriods < DynamicSchemeRunPeriodsMin)
                s.DynamicSchemeRunPeriods = DynamicSchemeRunPeriodsMin;
            if (s.DynamicSchemeRunPeriods > DynamicSchemeRunPeriodsMax)
                s.DynamicSchemeRunPeriods = DynamicSchemeRunPeriodsMax;
            // Each runtime array is either complete or null. The miss streaks expect 10 values,
            // the hit counts expect the 8 pool entries, and the scheme order expects the 3 tier
            // slots.
            s.DynamicRuntimeSchemeOrder = LoadOptionalIntArray(json, "dynamic_runtime_scheme_order", DynamicTierSlotCount);
            s.DynamicRuntimeCycleCount = JsonHelper.GetInt(json, "dynamic_runtime_cycle_count", 0);
            s.DynamicRuntimeLastDraw = JsonHelper.GetString(json, "dynamic_runtime_last_draw", "");
            s.DynamicRuntimeMissStreaks = LoadOptionalIntArray(json, "dynamic_runtime_miss_streaks", 10);
            s.DynamicRuntimeHitCounts = LoadOptionalIntArray(json, "dynamic_runtime_hit_counts", DynamicSchemePoolCount);
            // When the text has the older "dynamic_loop" key but no "dynamic_continue_on_miss",
            // that one boolean sets both continue flags. The check is a plain substring search
            // over the whole JSON text.
            if (json != null && json.IndexOf("dynamic_continue_on_miss", StringComparison.OrdinalIgnoreCase) < 0
                && json.IndexOf("dynamic_loop", StringComparison.OrdinalIgnoreCase) >= 0) {
                s.DynamicContinueOnHit = s.DynamicContinueOnMiss = JsonHelper.GetBool(json, "dynamic_loop", true);
            }
            SiteConfigHelper.EnsureSiteUrls(s);
            return s;
        }

        /// <summary>
        /// Classifies a scheme by comparing its before and after values. The index is clamped to
        /// 0..7, and a missing or too-short array falls back to the defaults. A difference of 1 or
        /// less is balanced, a negative difference is forward, and a positive one is backward. For
        /// example, with the defaults, index 2 gives 3-4=-1 (balanced), index 0 gives 1-6=-5
        /// (forward), and index 7 gives 7-0=7 (backward).
        /// </summary>
        public static int GetSchemeCategory(int schemeIndex, int[] beforeArr, int[] afterArr) {
            int[] defB = CreateDefaultDynamicBefore();
            int[] defA = CreateDefaultDynamicAfter();
            int si = schemeIndex;
            if (si < 0) si = 0;
            if (si >= DynamicSchemePoolCount) si = DynamicSchemePoolCount - 1;
            int before = beforeArr != null && si < beforeArr.Length ? beforeArr[si] : defB[si];
            int after = afterArr != null && si < afterArr.Length ? afterArr[si] : defA[si];
            int diff = before - after;
            if (Math.Abs(diff) <= 1) return SchemeCategoryBalanced;
            if (diff < 0) return SchemeCategoryForward;
            return SchemeCategoryBackward;
        }

        public static string GetSchemeCategoryLabel(int schemeIndex, int[] beforeArr, int[] afterArr) {
            switch (GetSchemeCategory(schemeIndex, beforeArr, afterArr)) {
                case SchemeCategoryForward: return "偏后";
                case SchemeCategoryBackward: return "偏前";
                default: return "均衡";
            }
        }

        /// <summary>
        /// Default before-values, one per pool slot. Paired with the after-defaults, they run from
        /// front-heavy to back-heavy, with slots 6 and 7 as the extremes 0/7 and 7/0.
        /// </summary>
        public static int[] CreateDefaultDynamicBefore() {
            return new[] { 1, 2, 3, 4, 5, 6, 0, 7 };
        }

        public static int[] CreateDefaultDynamicAfter() {
            return new[] { 6, 5, 4, 3, 2, 1, 7, 0 };
        }

        /// <summary>
        /// Reads a before/after pool array and normalizes older shapes to 8 entries. It counts the
        /// non-blank entries. Three entries means an older layout, and the defaults are returned.
        /// Six entries fill slots 0..5, with unparsable or out-of-range values becoming 0, and
        /// slots 6..7 keep the defaults. Any other count is parsed over the 8 defaults.
        /// </summary>
        private static int[] LoadDynamicSchemePoolArray(string json, string key, int[] defaults) {
            // The pattern captures everything between the first "[" after the key and the next
            // "]", so values are split on commas with no nesting, and only the first occurrence of
            // the key is used.
            var m = System.Text.RegularExpressions.Regex.Match(json ?? "",
                "\"" + key + "\"\\s*:\\s*\\[([^\\]]*)\\]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return (int[])defaults.Clone();
            string[] parts = m.Groups[1].Value.Split(',');
            int count = 0;
            for (int i = 0; i < parts.Length; i++) {
                if (!string.IsNullOrWhiteSpace(parts[i])) count++;
            }
            switch (count) {
                case 3:
                    return (int[])defaults.Clone();
                // For example, a before array [2,3,4,5,6,7] becomes {2,3,4,5,6,7,0,7}. The last
                // two values come from CreateDefaultDynamicBefore.
                case 6: {
                    int[] merged = (int[])defaults.Clone();
                    int[] legacy = LoadIntArray(json, key, new int[6]);
                    Array.Copy(legacy, merged, Math.Min(6, legacy.Length));
                    return merged;
                }
                default: {
                    // LoadIntArray sizes its result from the 8-entry defaults. Only the first 8
                    // values are taken, and each must parse as 0..9 or that slot keeps its
                    // default.
                    int[] oldPool = LoadIntArray(json, key, defaults);
                    if (oldPool != null && oldPool.Length == 10) {
                        int[] ext = (int[])defaults.Clone();
                        Array.Copy(oldPool, ext, Math.Min(DynamicSchemePoolCount, oldPool.Length));
                        return ext;
                    }
                    if (oldPool == null || oldPool.Length != DynamicSchemePoolCount) return (int[])defaults.Clone();
                    return oldPool;
                }
            }
        }

        /// <summary>
        /// Returns an array only when exactly expectedLength integers parse. Entries that fail to
        /// parse are skipped rather than counted, and extra entries are ignored. For example, with
        /// length 3, "[1, x, 2, 3, 4]" yields {1,2,3}, while "[1, 2]" or a missing key yields null.
        /// </summary>
        private static int[] LoadOptionalIntArray(string json, string key, int expectedLength) {
            var m = System.Text.RegularExpressions.Regex.Match(json ?? "",
                "\"" + key + "\"\\s*:\\s*\\[([^\\]]*)\\]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string[] parts = m.Groups[1].Value.Split(',');
            int[] arr = new int[expectedLength];
            int n = 0;
            for (int i = 0; i < parts.Length; i++) {
                if (n >= expectedLength) break;
                int v;
                if (int.TryParse(parts[i].Trim(), out v)) arr[n++] = v;
            }
            if (n != expectedLength) return null;
            return arr;
        }

        /// <summary>
        /// Overlays parsed values onto a copy of the defaults, position by position. Only integers
        /// 0..9 are accepted, and the result is always as long as the defaults.
        /// </summary>
        private static int[] LoadIntArray(string json, string key, int[] defaults) {
            int[] arr = (int[])defaults.Clone();
            var m = System.Text.RegularExpressions.Regex.Match(json ?? "",
                "\"" + key + "\"\\s*:\\s*\\[([^\\]]*)\\]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return arr;
            string[] parts = m.Groups[1].Value.Split(',');
            for (int i = 0; i < arr.Length && i < parts.Length; i++) {
                int v;
                if (int.TryParse(parts[i].Trim(), out v) && v >= 0 && v <= 9) arr[i] = v;
            }
            return arr;
        }

        /// <summary>
        /// Writes "[a, b, c]". A null or empty array becomes "[]", which LoadOptionalIntArray then
        /// reads back as null.
        /// </summary>
        public static string FormatIntArrayJson(int[] values) {
            if (values == null || values.Length == 0) return "[]";
            var sb = new System.Text.StringBuilder("[");
            for (int i = 0; i < values.Length; i++) {
                if (i > 0) sb.Append(", ");
                sb.Append(values[i]);
            }
            sb.Append("]");
            return sb.ToString();
        }

        public static bool[] CreateDefaultFunctionQueryTabVisible() {
            return new[] { true,true,true,true,true,true,true,true,true,true,true,true,true,true,true,true };
        }

        public static int[] CreateDefaultOutputQueryWindowTabs() {
            return new[] { 3, 10, 1 };
        }

        /// <summary>
        /// Up to 3 integers overwrite the defaults {3, 10, 1} by position, with no range check.
        /// Missing or unparsable entries keep their defaults.
        /// </summary>
        private static int[] LoadOutputQueryWindowTabs(string json) {
            int[] arr = CreateDefaultOutputQueryWindowTabs();
            var m = System.Text.RegularExpressions.Regex.Match(json ?? "",
                "\"output_query_window_tabs\"\\s*:\\s*\\[([^\\]]*)\\]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return arr;
            string[] parts = m.Groups[1].Value.Split(',');
            for (int i = 0; i < arr.Length && i < parts.Length; i++) {
                int v;
                if (int.TryParse(parts[i].Trim(), out v)) arr[i] = v;
            }
            return arr;
        }

        /// <summary>
        /// Unlike FormatIntArrayJson, a null or empty array is written as the defaults, so a later
        /// load returns the same values.
        /// </summary>
        public static string FormatOutputQueryWindowTabsJson(int[] tabs) {
            if (tabs == null || tabs.Length == 0) tabs = CreateDefaultOutputQueryWindowTabs();
            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            for (int i = 0; i < tabs.Length; i++) {
                if (i > 0) sb.Append(", ");
                sb.Append(tabs[i]);
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Up to 16 flags are read by position. Any entry other than the word true,
        /// case-insensitive, becomes false, so "1" reads as false. Slots beyond the stored list
        /// stay true.
        /// </summary>
        private static bool[] LoadFunctionQueryTabVisible(string json) {
            bool[] arr = CreateDefaultFunctionQueryTabVisible();
            var m = System.Text.RegularExpressions.Regex.Match(json ?? "",
                "\"function_query_tab_visible\"\\s*:\\s*\\[([^\\]]*)\\]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return arr;
            string[] parts = m.Groups[1].Value.Split(',');
            for (int i = 0; i < arr.Length && i < parts.Length; i++) {
                arr[i] = parts[i].Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            return arr;
        }

        /// <summary>
        /// A null or empty array is written as the all-true defaults, which keeps the output
        /// readable by LoadFunctionQueryTabVisible.
        /// </summary>
        public static string FormatFunctionQueryTabVisibleJson(bool[] visible) {
            if (visible == null || visible.Length == 0) visible = CreateDefaultFunctionQueryTabVisible();
            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            for (int i = 0; i < visible.Length; i++) {
                if (i > 0) sb.Append(", ");
                sb.Append(visible[i] ? "true" : "false");
            }
            sb.Append(']');
            return sb.ToString();
        }
    }
}
