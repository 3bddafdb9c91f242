/*
 * Rebuilds a settings JSON object, keeping only keys fit to sync. A regex scans top-level
 * key/value pairs, while nested objects and arrays of objects are cut out whole by bracket
 * matching and filtered by recursion. Keys in BlockedKeys, matched case-insensitively, and profile
 * keys containing cookie are dropped; empty input or nothing kept gives "{}".
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    /// <summary>
    /// 同步设置时只保留可持久化的业务设置，过滤掉会话、凭据与窗口绑定类字段。
    /// </summary>
    internal static class SettingsSyncFilter
    {
        /// <summary>
        /// Compared whole and case-insensitively by IsBlockedKey.
        /// </summary>
        private static readonly string[] BlockedKeys = new[]
        {
            "cookie",
            "smart_ai_api_key",
            "update_password",
            "admin_password",
            "access_token",
            "usage_client_id",
            "bound_window_title",
            "bound_window_class"
        };

        public static string BuildSyncJson(string settingsJson)
        {
            if (string.IsNullOrWhiteSpace(settingsJson))
                return "{}";

            var sb = new StringBuilder(settingsJson.Length);
            sb.Append('{');
            bool first = true;
            // Captures a quoted key, then a string literal with escapes, a number-like token,
            // true, false, null, or only the opening brace or bracket of a nested value.
            var kvp = new Regex("\"([^\"]+)\"\\s*:\\s*((?:\"(?:\\\\.|[^\"\\\\])*\"|[\\d.\\-+eE]+|true|false|null|[\\[{]))");
            int next = 0;
            // Each search resumes at next, which for nested values moves past the closing bracket
            // so inner keys are not read as top-level keys.
            for (Match m = kvp.Match(settingsJson); m.Success; m = kvp.Match(settingsJson, next))
            {
                string key = m.Groups[1].Value;
                string value = m.Groups[2].Value;
                next = m.Index + m.Length;
                if (value == "{" || value == "[")
                {
                    // 嵌套对象整体取出（其内部键不当作顶层键），对象与对象数组内同样过滤
                    int open = m.Groups[2].Index;
                    int close = value == "{" ? JsonHelper.FindMatchingBrace(settingsJson, open) : JsonHelper.FindMatchingBracket(settingsJson, open);
                    // An unmatched bracket stops the scan; pairs kept so far are still returned.
                    if (close < 0)
                        break;
                    value = settingsJson.Substring(open, close - open + 1);
                    next = close + 1;
                    // Arrays not starting with an object are copied as they are.
                    if (value[0] == '{')
                        value = BuildSyncJson(value);
                    else if (Regex.IsMatch(value, "^\\[\\s*\\{"))
                        value = "[" + string.Join(",", JsonHelper.GetObjectsInArray(settingsJson.Substring(m.Index), key).ConvertAll(BuildSyncJson)) + "]";
                }
                // Filtering runs after extraction so a dropped nested value is still skipped
                // whole.
                if (IsBlockedKey(key))
                    continue;
                if (key.StartsWith("profile", StringComparison.OrdinalIgnoreCase)
                    && key.IndexOf("cookie", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                if (!first)
                    sb.Append(',');
                first = false;
                sb.Append('"').Append(JsonHelper.Escape(key)).Append("\":");
                sb.Append(value);
            }

            if (first)
                return "{}";

            sb.Append('}');
            return sb.ToString();
        }

        private static bool IsBlockedKey(string key)
        {
            // An empty key counts as blocked.
            if (string.IsNullOrEmpty(key))
                return true;
            for (int i = 0; i < BlockedKeys.Length; i++)
            {
                if (string.Equals(key, BlockedKeys[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
