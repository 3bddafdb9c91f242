/*
 * Persists the form's settings by rewriting keys inside the existing settings JSON text with
 * regular expressions, and wires up cloud sync: login prompt, background sync start, an
 * incoming-data watcher and a status label. SaveSettings first copies UI state into _appSettings,
 * then for each key either replaces its value in place or, when the key is absent, inserts it
 * after an anchor key that is already present, so keys added in one pass become anchors for later
 * ones. Cloud startup runs InitCloudSync, then either shows the login prompt at once or defers it
 * until CompleteDeferredCloudLoginPrompt when the form is not yet visible. After that,
 * StartCloudSyncRuntime starts the service and the watcher. Each successful save asks the sync
 * service to sync soon, and status events from the service are marshalled to the UI thread to
 * recolor the label.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using UIA = System.Windows.Automation;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;


namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Saves only when the settings file already exists, settings are loaded and the stats
        /// inputs are ready; otherwise it returns without touching anything. Every edit is a text
        /// patch on the file's current contents, so keys this method does not mention and the
        /// file's layout are kept. When a key is missing, its insertion regex needs the anchor key
        /// to be present with a trailing comma; if the anchor is also missing, Regex.Replace finds
        /// no match and the key is silently not written.
        /// </summary>
        private void SaveSettings()
        {
            if (!File.Exists(_settingsPath) || _appSettings == null || !_statsInputsReady) return;
            // Pulls the dynamic rule panel's values into _appSettings before anything is
            // serialized, so the writes below see the current panel state.
            CaptureDynamicRulePanelToSettings(_positionSection);
            var selected = CurrentProfile();
            if (selected != null) _appSettings.SelectedProfile = selected.Name;
            _appSettings.AutoRefresh = _autoRefreshBox.Checked;
            if (_positionSection != null && _positionSection.SmartAiKeyBox != null)
                _appSettings.SmartAiApiKey = _positionSection.SmartAiKeyBox.Text ?? "";
            // Runs after the panel key box, so when both boxes exist the capture-only box's text
            // is the value saved.
            if (_aiCaptureOnlyKeyBox != null)
                _appSettings.SmartAiApiKey = _aiCaptureOnlyKeyBox.Text ?? "";
            // Blank or whitespace input falls back to "40"; any other input is stored trimmed, for
            // example " 25 " becomes "25".
            if (_aiCaptureOnlyIssueBox != null)
                _appSettings.AiCaptureIssue = string.IsNullOrWhiteSpace(_aiCaptureOnlyIssueBox.Text)
                    ? "40"
                    : _aiCaptureOnlyIssueBox.Text.Trim();

            // Reads the whole file as UTF-8 text; every rewrite below works on this string, and
            // nothing reaches disk until the atomic write near the end.
            string text = File.ReadAllText(_settingsPath, Encoding.UTF8);
            // A MatchEvaluator is used here, not a "$1…" replacement string, so a '$' in the
            // profile name is copied literally and not read as a group reference; groups 1 and 3
            // keep the key and both quotes.
            text = Regex.Replace(text, "(\"selected_profile\"\\s*:\\s*\")([^\"]*)(\")", delegate(Match m) { return m.Groups[1].Value + JsonHelper.Escape(_appSettings.SelectedProfile) + m.Groups[3].Value; });
            // Only a literal true or false is replaced; if the stored value has any other form,
            // the pattern does not match and the old text stays.
            text = Regex.Replace(text, "(\"auto_refresh\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.AutoRefresh ? "true" : "false"));
            if (text.IndexOf("\"show_draw_list_on_startup\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Inserts the key on a new line right after the auto_refresh entry, including its
                // comma. The two-space indent matches the indent this code uses for every key it
                // inserts.
                text = Regex.Replace(text, "(\"auto_refresh\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"show_draw_list_on_startup\": " + (_appSettings.ShowDrawListOnStartup ? "true" : "false") + ",");
            }
            else
            {
                text = Regex.Replace(text, "(\"show_draw_list_on_startup\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.ShowDrawListOnStartup ? "true" : "false"));
            }
            if (text.IndexOf("\"ui_dynamic_capture_only\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Anchored on show_draw_list_on_startup, which the block above has just ensured is
                // present when auto_refresh exists.
                text = Regex.Replace(text, "(\"show_draw_list_on_startup\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"ui_dynamic_capture_only\": " + (_appSettings.UiDynamicCaptureOnly ? "true" : "false") + ",");
            }
            else
            {
                text = Regex.Replace(text, "(\"ui_dynamic_capture_only\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.UiDynamicCaptureOnly ? "true" : "false"));
            }
            // Built once and used for both the insert and the replace branch, so either way the
            // same array text is written.
            string fqTabJson = AppSettings.FormatFunctionQueryTabVisibleJson(_appSettings.FunctionQueryTabVisible);
            if (text.IndexOf("\"function_query_tab_visible\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Also anchored on show_draw_list_on_startup, so this key is placed directly after
                // it, ahead of any ui_dynamic_capture_only inserted earlier.
                text = Regex.Replace(text, "(\"show_draw_list_on_startup\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"function_query_tab_visible\": " + fqTabJson + ",");
            }
            else
            {
                // The pattern \[[^\]]*\] matches from '[' to the first ']', so it replaces the
                // whole value only when the array contains no nested brackets.
                text = Regex.Replace(text, "(\"function_query_tab_visible\"\\s*:\\s*)\\[[^\\]]*\\]", "$1" + fqTabJson);
            }
            // Called before formatting so OutputQueryWindowTabs is filled in even when it was not
            // loaded from the file.
            EnsureOutputQueryWindowTabSettings();
            string outputQueryTabsJson = AppSettings.FormatOutputQueryWindowTabsJson(_appSettings.OutputQueryWindowTabs);
            if (text.IndexOf("\"output_query_window_tabs\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"function_query_tab_visible\"\\s*:\\s*\\[[^\\]]*\\]\\s*,)", "$1\n  \"output_query_window_tabs\": " + outputQueryTabsJson + ",");
            else
                text = Regex.Replace(text, "(\"output_query_window_tabs\"\\s*:\\s*)\\[[^\\]]*\\]", "$1" + outputQueryTabsJson);
            // Escaped once here and then passed through evaluators, so quotes and backslashes in
            // the key cannot break the JSON string or the regex replacement.
            string smartAiKeySafe = JsonHelper.Escape(_appSettings.SmartAiApiKey ?? "");
            if (text.IndexOf("\"smart_ai_api_key\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                text = Regex.Replace(text, "(\"function_query_tab_visible\"\\s*:\\s*\\[[^\\]]*\\]\\s*,)", delegate(Match m) { return m.Groups[1].Value + "\n  \"smart_ai_api_key\": \"" + smartAiKeySafe + "\","; });
            }
            else
            {
                text = Regex.Replace(text, "(\"smart_ai_api_key\"\\s*:\\s*\")([^\"]*)(\")", delegate(Match m) { return m.Groups[1].Value + smartAiKeySafe + m.Groups[3].Value; });
            }
            // Upserts the issue value after smart_ai_api_key, which the branch above guarantees
            // exists whenever the function_query_tab_visible anchor exists.
            UpsertSettingsStringField(ref text, "ai_capture_issue", _appSettings.AiCaptureIssue ?? "40", "smart_ai_api_key");
            // The provider is normalized, defaulting to "deepseek" when null, and escaped before
            // it is written into a "$1…$3" replacement.
            string providerSafe = JsonHelper.Escape(SmartAiClient.NormalizeProvider(_appSettings.SmartAiProvider ?? "deepseek"));
            if (text.IndexOf("\"smart_ai_provider\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"smart_ai_api_key\"\\s*:\\s*\"[^\"]*\"\\s*,)", "$1\n  \"smart_ai_provider\": \"" + providerSafe + "\",");
            else
                text = Regex.Replace(text, "(\"smart_ai_provider\"\\s*:\\s*\")([^\"]*)(\")", "$1" + providerSafe + "$3");

            string smartAiModelSafe = JsonHelper.Escape(GetSmartAiModel());
            // Both smart_ai_provider and smart_ai_model are anchored on smart_ai_api_key. A key
            // inserted later lands directly after the anchor, so a newly added model key comes
            // before a newly added provider key.
            if (text.IndexOf("\"smart_ai_model\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"smart_ai_api_key\"\\s*:\\s*\"[^\"]*\"\\s*,)", "$1\n  \"smart_ai_model\": \"" + smartAiModelSafe + "\",");
            else
                text = Regex.Replace(text, "(\"smart_ai_model\"\\s*:\\s*\")([^\"]*)(\")", "$1" + smartAiModelSafe + "$3");
            // Each UpsertSettingsStringField call names the key written just before it as its
            // anchor, forming a chain: doubao tier, lite endpoint, pro endpoint, then query mode.
            UpsertSettingsStringField(ref text, "smart_ai_doubao_tier", _appSettings.SmartAiDoubaoTier ?? "lite", "smart_ai_model");
            UpsertSettingsStringField(ref text, "smart_ai_doubao_lite_ep", _appSettings.SmartAiDoubaoLiteEp ?? "", "smart_ai_doubao_tier");
            UpsertSettingsStringField(ref text, "smart_ai_doubao_pro_ep", _appSettings.SmartAiDoubaoProEp ?? "", "smart_ai_doubao_lite_ep");
            UpsertSettingsStringField(ref text, "smart_ai_query_mode", SmartAiClient.NormalizeQueryMode(_appSettings.SmartAiQueryMode), "smart_ai_doubao_pro_ep");
            // A missing key is inserted after update_password with the fixed value true, not with
            // UsageTelemetryEnabled. Only when the key already exists is it rewritten from the
            // setting.
            if (text.IndexOf("\"usage_telemetry_enabled\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"update_password\"\\s*:\\s*\"[^\"]*\"\\s*,)", "$1\n  \"usage_telemetry_enabled\": true,");
            else
                text = Regex.Replace(text, "(\"usage_telemetry_enabled\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.UsageTelemetryEnabled ? "true" : "false"));
            // Client id, machine id and cloud username are chained after usage_telemetry_enabled,
            // so their insertion depends on that key being present.
            UpsertSettingsStringField(ref text, "usage_client_id", _appSettings.UsageClientId ?? "", "usage_telemetry_enabled");
            UpsertSettingsStringField(ref text, "machine_id", _appSettings.MachineId ?? "", "usage_client_id");
            UpsertSettingsStringField(ref text, "cloud_username", _appSettings.CloudUsername ?? "", "machine_id");
            // Anchored on cloud_username, which the previous call has just upserted.
            if (text.IndexOf("\"skip_cloud_login\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"cloud_username\"\\s*:\\s*\"[^\"]*\"\\s*,)", "$1\n  \"skip_cloud_login\": " + (_appSettings.SkipCloudLogin ? "true" : "false") + ",");
            else
                text = Regex.Replace(text, "(\"skip_cloud_login\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.SkipCloudLogin ? "true" : "false"));
            // The server, config, manifest and website URLs and the admin password are chained one
            // after another, each anchored on the key before it.
            UpsertSettingsStringField(ref text, "usage_server_url", _appSettings.UsageServerUrl ?? "", "cloud_username");
            UpsertSettingsStringField(ref text, "monitor_config_url", _appSettings.MonitorConfigUrl ?? "", "usage_server_url");
            UpsertSettingsStringField(ref text, "update_manifest_url", _appSettings.UpdateManifestUrl ?? "", "monitor_config_url");
            UpsertSettingsStringField(ref text, "website_base_url", _appSettings.WebsiteBaseUrl ?? "", "update_manifest_url");
            UpsertSettingsStringField(ref text, "admin_password", _appSettings.AdminPassword ?? "", "website_base_url");
            // Called first so DynamicBefore and DynamicAfter are set before FormatIntArrayJson
            // turns them into JSON arrays.
            EnsureDynamicNumberSettings();
            string dyBefore = AppSettings.FormatIntArrayJson(_appSettings.DynamicBefore);
            string dyAfter = AppSettings.FormatIntArrayJson(_appSettings.DynamicAfter);
            // dynamic_before is anchored on website_base_url, and each of the following dynamic_*
            // flags is anchored on the one before it.
            if (text.IndexOf("\"dynamic_before\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"website_base_url\"\\s*:\\s*\"[^\"]*\"\\s*,)", "$1\n  \"dynamic_before\": " + dyBefore + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_before\"\\s*:\\s*)\\[[^\\]]*\\]", "$1" + dyBefore);
            if (text.IndexOf("\"dynamic_after\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"dynamic_before\"\\s*:\\s*\\[[^\\]]*\\]\\s*,)", "$1\n  \"dynamic_after\": " + dyAfter + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_after\"\\s*:\\s*)\\[[^\\]]*\\]", "$1" + dyAfter);
            if (text.IndexOf("\"dynamic_continue_on_miss\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"dynamic_after\"\\s*:\\s*\\[[^\\]]*\\]\\s*,)", "$1\n  \"dynamic_continue_on_miss\": " + (_appSettings.DynamicContinueOnMiss ? "true" : "false") + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_continue_on_miss\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.DynamicContinueOnMiss ? "true" : "false"));
            if (text.IndexOf("\"dynamic_continue_on_hit\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"dynamic_continue_on_miss\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"dynamic_continue_on_hit\": " + (_appSettings.DynamicContinueOnHit ? "true" : "false") + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_continue_on_hit\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.DynamicContinueOnHit ? "true" : "false"));
            if (text.IndexOf("\"dynamic_reset_on_top_tier_miss\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"dynamic_continue_on_hit\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"dynamic_reset_on_top_tier_miss\": " + (_appSettings.DynamicResetOnTopTierMiss ? "true" : "false") + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_reset_on_top_tier_miss\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.DynamicResetOnTopTierMiss ? "true" : "false"));
            // Checks for three cases in turn. If dynamic_tier_boost exists, it is rewritten.
            // Otherwise, if dynamic_tier2_boost exists, that key is rewritten in place under its
            // own name. Only when neither exists is dynamic_tier_boost inserted.
            if (text.IndexOf("\"dynamic_tier_boost\"", StringComparison.OrdinalIgnoreCase) >= 0)
                text = Regex.Replace(text, "(\"dynamic_tier_boost\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.DynamicTierBoost ? "true" : "false"));
            else if (text.IndexOf("\"dynamic_tier2_boost\"", StringComparison.OrdinalIgnoreCase) >= 0)
                text = Regex.Replace(text, "(\"dynamic_tier2_boost\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.DynamicTierBoost ? "true" : "false"));
            else
                text = Regex.Replace(text, "(\"dynamic_reset_on_top_tier_miss\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"dynamic_tier_boost\": " + (_appSettings.DynamicTierBoost ? "true" : "false") + ",");
            // Anchored on dynamic_continue_on_hit rather than the tier-boost key, so a newly
            // inserted entry sits right after continue_on_hit.
            if (text.IndexOf("\"dynamic_ai_control_all\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"dynamic_continue_on_hit\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"dynamic_ai_control_all\": " + (_appSettings.DynamicAiControlAll ? "true" : "false") + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_ai_control_all\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.DynamicAiControlAll ? "true" : "false"));
            if (text.IndexOf("\"dynamic_arena_enabled\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"dynamic_ai_control_all\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"dynamic_arena_enabled\": " + (_appSettings.DynamicArenaEnabled ? "true" : "false") + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_arena_enabled\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.DynamicArenaEnabled ? "true" : "false"));
            if (text.IndexOf("\"dynamic_list_scheme_stick_enabled\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"dynamic_arena_enabled\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"dynamic_list_scheme_stick_enabled\": " + (_appSettings.DynamicListSchemeStickEnabled ? "true" : "false") + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_list_scheme_stick_enabled\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.DynamicListSchemeStickEnabled ? "true" : "false"));
            // Deletes every line whose only content is '$' followed by digits and an optional
            // comma, for example a stray line reading $1, is removed.
            text = Regex.Replace(text, "(?m)^\\s*\\$\\d+,?\\s*\\r?\\n", "");
            // The eval and run period counts come from their getters, not straight from
            // _appSettings; they are written as bare integers.
            int dynamicEvalPeriods = GetDynamicSchemeEvalPeriods();
            int dynamicRunPeriods = GetDynamicSchemeRunPeriods();
            // Inserted after dynamic_ai_control_all; the run periods key is then anchored on this
            // one, so the two stay adjacent.
            if (text.IndexOf("\"dynamic_scheme_eval_periods\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"dynamic_ai_control_all\"\\s*:\\s*(?:true|false)\\s*,)", "$1\n  \"dynamic_scheme_eval_periods\": " + dynamicEvalPeriods + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_scheme_eval_periods\"\\s*:\\s*)\\d+", delegate(Match m) { return m.Groups[1].Value + dynamicEvalPeriods; });
            if (text.IndexOf("\"dynamic_scheme_run_periods\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"dynamic_scheme_eval_periods\"\\s*:\\s*\\d+\\s*,)", "$1\n  \"dynamic_scheme_run_periods\": " + dynamicRunPeriods + ",");
            else
                text = Regex.Replace(text, "(\"dynamic_scheme_run_periods\"\\s*:\\s*)\\d+", delegate(Match m) { return m.Groups[1].Value + dynamicRunPeriods; });
            // The bound window title and class are chained after dynamic_continue_on_hit.
            UpsertSettingsStringField(ref text, "bound_window_title", _appSettings.BoundWindowTitle ?? "", "dynamic_continue_on_hit");
            UpsertSettingsStringField(ref text, "bound_window_class", _appSettings.BoundWindowClass ?? "", "bound_window_title");
            // window_geometry is anchored on login_url, and pane_sash_x in turn is anchored on
            // window_geometry.
            UpsertSettingsStringField(ref text, "window_geometry", _appSettings.WindowGeometry ?? "", "login_url");
            JsonHelper.UpsertIntField(ref text, "pane_sash_x", _appSettings.PaneSashX, "window_geometry");
            if (text.IndexOf("\"smart_monitor_enabled\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"bound_window_class\"\\s*:\\s*\"[^\"]*\"\\s*,)", "$1\n  \"smart_monitor_enabled\": " + (_appSettings.SmartMonitorEnabled ? "true" : "false") + ",");
            else
                text = Regex.Replace(text, "(\"smart_monitor_enabled\"\\s*:\\s*)(true|false)", "$1" + (_appSettings.SmartMonitorEnabled ? "true" : "false"));
            // When smart_number_scheme_index is absent, one replacement inserts it together with
            // five related keys after smart_monitor_enabled. The following blocks then find those
            // keys and take their replace branches. The anchor pattern has a nested group, so ${1}
            // is used to name group 1 explicitly.
            if (text.IndexOf("\"smart_number_scheme_index\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(
                    text,
                    "(\"smart_monitor_enabled\"\\s*:\\s*(true|false)\\s*,)",
                    "${1}\n  \"smart_number_scheme_index\": " + _appSettings.SmartNumberSchemeIndex +
                    ",\n  \"smart_number_switch_minutes\": " + NormalizeSmartNumberSwitchMinutes(_appSettings.SmartNumberSwitchMinutes) +
                    ",\n  \"smart_number_miss_switch_count\": " + NormalizeSmartNumberMissSwitchCount(_appSettings.SmartNumberMissSwitchCount) +
                    ",\n  \"smart_number_code_count\": " + NormalizeSmartNumberCodeCount(_appSettings.SmartNumberCodeCount) +
                    ",\n  \"smart_number_rule_plan\": " + NormalizeSmartNumberRulePlan(_appSettings.SmartNumberRulePlan) +
                    ",\n  \"smart_number_deduction_tabs\": true,");
            else
                text = Regex.Replace(text, "(\"smart_number_scheme_index\"\\s*:\\s*)\\d+", delegate(Match m) { return m.Groups[1].Value + _appSettings.SmartNumberSchemeIndex; });
            // When smart_number_switch_minutes is missing but smart_number_stats_minutes exists,
            // the switch-minutes value goes into that key instead. When neither key exists,
            // nothing is written.
            if (text.IndexOf("\"smart_number_switch_minutes\"", StringComparison.OrdinalIgnoreCase) >= 0)
                text = Regex.Replace(text, "(\"smart_number_switch_minutes\"\\s*:\\s*)\\d+", delegate(Match m) { return m.Groups[1].Value + NormalizeSmartNumberSwitchMinutes(_appSettings.SmartNumberSwitchMinutes); });
            else if (text.IndexOf("\"smart_number_stats_minutes\"", StringComparison.OrdinalIgnoreCase) >= 0)
                text = Regex.Replace(text, "(\"smart_number_stats_minutes\"\\s*:\\s*)\\d+", delegate(Match m) { return m.Groups[1].Value + NormalizeSmartNumberSwitchMinutes(_appSettings.SmartNumberSwitchMinutes); });
            // The normalized value is stored back into _appSettings, so memory and file agree
            // after the save.
            int missSwitchVal = NormalizeSmartNumberMissSwitchCount(_appSettings.SmartNumberMissSwitchCount);
            _appSettings.SmartNumberMissSwitchCount = missSwitchVal;
            if (text.IndexOf("\"smart_number_miss_switch_count\"", StringComparison.OrdinalIgnoreCase) >= 0)
                text = Regex.Replace(text, "(\"smart_number_miss_switch_count\"\\s*:\\s*)\\d+", delegate(Match m) { return m.Groups[1].Value + missSwitchVal; });
            else
            {
                // The first fallback places the key after smart_number_switch_minutes. If that
                // anchor is absent, the IndexOf check below falls back to
                // smart_number_scheme_index.
                text = Regex.Replace(text, "(\"smart_number_switch_minutes\"\\s*:\\s*\\d+\\s*,)", "${1}\n  \"smart_number_miss_switch_count\": " + missSwitchVal + ",");
                if (text.IndexOf("\"smart_number_miss_switch_count\"", StringComparison.OrdinalIgnoreCase) < 0)
                    text = Regex.Replace(text, "(\"smart_number_scheme_index\"\\s*:\\s*\\d+\\s*,)", "${1}\n  \"smart_number_miss_switch_count\": " + missSwitchVal + ",");
            }
            // Same pattern as the miss-switch count: normalize, store back, replace, or insert
            // with a two-step anchor fallback.
            int codeCountVal = NormalizeSmartNumberCodeCount(_appSettings.SmartNumberCodeCount);
            _appSettings.SmartNumberCodeCount = codeCountVal;
            if (text.IndexOf("\"smart_number_code_count\"", StringComparison.OrdinalIgnoreCase) >= 0)
                text = Regex.Replace(text, "(\"smart_number_code_count\"\\s*:\\s*)\\d+", delegate(Match m) { return m.Groups[1].Value + codeCountVal; });
            else
            {
                text = Regex.Replace(text, "(\"smart_number_switch_minutes\"\\s*:\\s*\\d+\\s*,)", "${1}\n  \"smart_number_code_count\": " + codeCountVal + ",");
                if (text.IndexOf("\"smart_number_code_count\"", StringComparison.OrdinalIgnoreCase) < 0)
                    text = Regex.Replace(text, "(\"smart_number_scheme_index\"\\s*:\\s*\\d+\\s*,)", "${1}\n  \"smart_number_code_count\": " + codeCountVal + ",");
            }
            // Prefers the smart_number_code_count anchor, which the block above normally ensures
            // exists, before falling back to the scheme index.
            int rulePlanVal = NormalizeSmartNumberRulePlan(_appSettings.SmartNumberRulePlan);
            _appSettings.SmartNumberRulePlan = rulePlanVal;
            if (text.IndexOf("\"smart_number_rule_plan\"", StringComparison.OrdinalIgnoreCase) >= 0)
                text = Regex.Replace(text, "(\"smart_number_rule_plan\"\\s*:\\s*)\\d+", delegate(Match m) { return m.Groups[1].Value + rulePlanVal; });
            else
            {
                text = Regex.Replace(text, "(\"smart_number_code_count\"\\s*:\\s*\\d+\\s*,)", "${1}\n  \"smart_number_rule_plan\": " + rulePlanVal + ",");
                if (text.IndexOf("\"smart_number_rule_plan\"", StringComparison.OrdinalIgnoreCase) < 0)
                    text = Regex.Replace(text, "(\"smart_number_scheme_index\"\\s*:\\s*\\d+\\s*,)", "${1}\n  \"smart_number_rule_plan\": " + rulePlanVal + ",");
            }
            // Only ever inserted, always as true; an existing value is left as it is.
            if (text.IndexOf("\"smart_number_deduction_tabs\"", StringComparison.OrdinalIgnoreCase) < 0)
                text = Regex.Replace(text, "(\"smart_number_scheme_index\"\\s*:\\s*\\d+\\s*,)", "${1}\n  \"smart_number_deduction_tabs\": true,");
            // Runs before the settings file is written and is given the same _appSettings
            // instance.
            SiteConfigHelper.SyncMonitorJson(_rootDir, _appSettings);
            // The write runs under SettingsFileLock. A failure is shown on the status label with
            // the exception message, and is not thrown.
            lock (SettingsFileLock)
            {
                try { AtomicFileIo.WriteAllTextAtomic(_settingsPath, text, Encoding.UTF8); }
                catch (Exception ex) { if (_statusLabel != null) _statusLabel.Text = "设置保存失败：" + ex.Message; }
            }
            // Runs even when the write above failed, so a sync may be requested for unchanged
            // data.
            if (_cloudSyncService != null)
                _cloudSyncService.RequestSyncSoon();
        }

        /// <summary>
        /// Safe to call more than once. The service is created only on the first call; on later
        /// calls it is only reconfigured and its handler is re-attached.
        /// </summary>
        private void InitCloudSync()
        {
            if (_cloudSyncService == null)
                _cloudSyncService = new CloudSyncService(_rootDir);
            // Settings and path are passed as lambdas, so the service reads the form's current
            // values at call time rather than a snapshot.
            _cloudSyncService.Configure(
                () => _appSettings,
                () => _settingsPath,
                CurrentProfile,
                _drawDb,
                _betRecordStore,
                _dynamicDecisionHistory,
                _dynamicRuntimeStore);
            // Detaching before attaching keeps exactly one subscription, so repeated calls do not
            // make each status event fire twice.
            _cloudSyncService.StatusChanged -= OnCloudSyncStatusChanged;
            _cloudSyncService.StatusChanged += OnCloudSyncStatusChanged;
            // Makes sure a machine id exists in _appSettings before any login dialog or save
            // depends on it.
            if (_appSettings != null)
                MachineIdHelper.GetOrCreate(_rootDir, _appSettings);

            // A modal login dialog needs a visible owner. While the form is hidden, the prompt is
            // postponed and the label shows Offline.
            if (!Visible)
            {
                _pendingCloudLoginPrompt = true;
                OnCloudSyncStatusChanged(CloudSyncState.Offline, _cloudSyncService.GetStatusText());
                return;
            }

            EnsureCloudLoginPrompt();
            StartCloudSyncRuntime();
            _pendingCloudLoginPrompt = false;
        }

        /// <summary>
        /// Meant to run once the form is shown. It performs any login prompt that InitCloudSync
        /// deferred, clearing the flag first so it cannot run twice, then starts the one-time
        /// startup work.
        /// </summary>
        private void CompleteDeferredCloudLoginPrompt()
        {
            if (IsDisposed) return;
            if (_pendingCloudLoginPrompt)
            {
                _pendingCloudLoginPrompt = false;
                EnsureCloudLoginPrompt();
                StartCloudSyncRuntime();
            }
            BeginPostLoginStartupWorkOnce();
        }

        /// <summary>
        /// The _startupWorkStarted flag makes the work run at most once, however many times this is
        /// called.
        /// </summary>
        private void BeginPostLoginStartupWorkOnce()
        {
            if (_startupWorkStarted || IsDisposed) return;
            _startupWorkStarted = true;
            BeginPostLoginStartupWork();
        }

        /// <summary>
        /// Starts the update check and a RefreshData(false) pass right away. RefreshData(true), the
        /// stopped-state for Smart AI and the final layout are posted with BeginInvoke, so they run
        /// on a later pass of the message loop.
        /// </summary>
        private void BeginPostLoginStartupWork()
        {
            if (IsDisposed) return;
            BeginCheckAppUpdate();
            RefreshData(false);
            BeginInvoke((Action)(delegate
            {
                if (IsDisposed) return;
                RefreshData(true);
                ApplySmartAiStartupStoppedState();
                FinalizeStartupUiLayout();
            }));
        }

        /// <summary>
        /// Can be called repeatedly. The service is started only the first time, because of
        /// _cloudSyncRuntimeStarted, and the watcher is created only once, but Start() is called on
        /// it each time.
        /// </summary>
        private void StartCloudSyncRuntime()
        {
            if (_cloudSyncService == null || IsDisposed) return;
            if (!_cloudSyncRuntimeStarted)
            {
                _cloudSyncService.Start();
                _cloudSyncRuntimeStarted = true;
            }
            if (_importWatcher == null)
            {
                // The first callback asks the service to sync soon. The second posts non-blank
                // status text to the label through BeginInvoke, because the watcher may call it
                // from another thread.
                _importWatcher = new IncomingDataWatcher(
                    _rootDir,
                    delegate
                    {
                        if (_cloudSyncService != null)
                            _cloudSyncService.RequestSyncSoon();
                    },
                    delegate(string text)
                    {
                        if (_cloudSyncStatusLabel != null && !string.IsNullOrWhiteSpace(text))
                            BeginInvoke((Action)(delegate { _cloudSyncStatusLabel.Text = text; }));
                    });
            }
            _importWatcher.Start();
            OnCloudSyncStatusChanged(CloudSyncState.Offline, _cloudSyncService.GetStatusText());
        }

        /// <summary>
        /// Does nothing beyond an Offline status when the user chose to skip login. Otherwise it
        /// shows the modal login dialog only when there is no logged-in session.
        /// </summary>
        private void EnsureCloudLoginPrompt()
        {
            if (_appSettings != null && _appSettings.SkipCloudLogin)
            {
                OnCloudSyncStatusChanged(CloudSyncState.Offline, "云同步：已取消登录（离线）");
                return;
            }
            if (_cloudSyncService == null || _cloudSyncService.Session == null || !_cloudSyncService.Session.IsLoggedIn)
            {
                // The flag marks that the dialog is open; the finally block clears it even if the
                // dialog throws.
                _cloudLoginPromptShowing = true;
                try
                {
                    using (LoginForm dlg = new LoginForm(_cloudSyncService, _appSettings, _rootDir))
                        dlg.ShowDialog(this);
                }
                finally
                {
                    _cloudLoginPromptShowing = false;
                }

                // Saves only when a machine id is present, so settings changed during login reach
                // the file.
                if (_appSettings != null && !string.IsNullOrEmpty(_appSettings.MachineId))
                    SaveSettings();
            }
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-posts itself with BeginInvoke; an
        /// InvalidOperationException from BeginInvoke is swallowed and the update is dropped.
        /// </summary>
        private void OnCloudSyncStatusChanged(CloudSyncState state, string text)
        {
            if (_cloudSyncStatusLabel == null || _cloudSyncStatusLabel.IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<CloudSyncState, string>)OnCloudSyncStatusChanged, state, text); }
                catch (InvalidOperationException) { }
                return;
            }
            _cloudSyncStatusLabel.Text = text ?? "";
            switch (state)
            {
                // Ok paints the label green and also tells the import watcher that an upload has
                // finished.
                case CloudSyncState.Ok:
                    _cloudSyncStatusLabel.ForeColor = Color.FromArgb(16, 128, 88);
                    if (_importWatcher != null) _importWatcher.OnUploadCompleted();
                    break;
                case CloudSyncState.Error:
                    _cloudSyncStatusLabel.ForeColor = Color.FromArgb(180, 60, 40);
                    break;
                case CloudSyncState.Syncing:
                    _cloudSyncStatusLabel.ForeColor = Color.FromArgb(0, 90, 160);
                    break;
                // Offline and any other state fall through to the grey color.
                default:
                    _cloudSyncStatusLabel.ForeColor = Color.FromArgb(100, 105, 115);
                    break;
            }
        }

        /// <summary>
        /// Returns the logged-in username when a session is active; otherwise it returns a fixed
        /// not-logged-in hint.
        /// </summary>
        private string GetCloudSyncStatusHint()
        {
            if (_cloudSyncService != null && _cloudSyncService.Session != null && _cloudSyncService.Session.IsLoggedIn)
                return "已登录：" + _cloudSyncService.Session.Username;
            return "未登录（需后台激活）";
        }

        /// <summary>
        /// Creates the sync service on demand, then shows the login dialog; settings are saved only
        /// when the dialog returns OK.
        /// </summary>
        private void ShowCloudLoginDialog()
        {
            if (_cloudSyncService == null) InitCloudSync();
            using (LoginForm dlg = new LoginForm(_cloudSyncService, _appSettings, _rootDir))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK && _appSettings != null)
                    SaveSettings();
            }
        }

        /// <summary>
        /// Patches a single profile's refresh_seconds without re-serializing the rest of the file,
        /// and does nothing when the file or the profile name is missing.
        /// </summary>
        private void SaveProfileRefreshSeconds(string profileName, int refreshSeconds)
        {
            if (!File.Exists(_settingsPath) || string.IsNullOrEmpty(profileName)) return;
            string text = File.ReadAllText(_settingsPath, Encoding.UTF8);
            // The name is regex-escaped, not JSON-escaped. The lazy [\s\S]*? reaches the first
            // refresh_seconds after the "name" entry, even when that key lies beyond the profile's
            // own object.
            string pattern = "(\"name\"\\s*:\\s*\"" + Regex.Escape(profileName) + "\"[\\s\\S]*?\"refresh_seconds\"\\s*:\\s*)(\\d+)";
            // Every match is replaced, so two profiles with the same name both get the new value;
            // only the digits change, and the key and spacing are kept.
            text = Regex.Replace(text, pattern, delegate(Match m) { return m.Groups[1].Value + refreshSeconds; });
            try { AtomicFileIo.WriteAllTextAtomic(_settingsPath, text, Encoding.UTF8); }
            catch (Exception ex) { if (_statusLabel != null) _statusLabel.Text = "刷新秒数保存失败：" + ex.Message; }
        }
    }
}
