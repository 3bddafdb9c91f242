/*
 * Reads and writes JSON text with regular expressions and character scans instead of a parser.
 * Value lookups go through FindValue, which returns the first "key": match anywhere in the text,
 * and each typed getter decides which capture group to trust. GetObjectsInArray uses the bracket
 * and brace matchers to cut each object out of an array, so later lookups can be scoped to one
 * object's text. New text is built with Quote and Escape, while Upsert edits an existing document
 * through FindMember and leaves the rest of the text as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    /// <summary>
    /// 宽松的正则 JSON 读写：设置、数据文件与服务器回包都经由这里（无 JSON 库）。
    /// 按 "key": 查找全文第一次出现（任意层级），字符串值完整反转义，数字/布尔按原文返回。
    /// </summary>
    internal static class JsonHelper
    {
        /// <summary>
        /// Capture groups: 1 is the raw, still-escaped content of a string, 2 a number, 3
        /// true/false, 4 null, and 5 the opening [ or { of a nested value. Key matching ignores
        /// case, so "Draw" matches key draw, and the first occurrence at any nesting depth wins.
        /// </summary>
        private static Match FindValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return Match.Empty;
            string pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*(?:\"((?:\\\\.|[^\"\\\\])*)\"|(-?\\d+(?:\\.\\d+)?(?:[eE][+-]?\\d+)?)|(true|false)|(null)|([\\[{]))";
            return Regex.Match(json, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Numbers come back as their original text and booleans in lowercase: "position": 3 gives
        /// "3" and TRUE gives "true". Null, objects and arrays give defaultValue.
        /// </summary>
        public static string GetString(string json, string key, string defaultValue)
        {
            Match m = FindValue(json, key);
            if (!m.Success) return defaultValue;
            if (m.Groups[1].Success) return Unescape(m.Groups[1].Value);
            if (m.Groups[2].Success) return m.Groups[2].Value;
            if (m.Groups[3].Success) return m.Groups[3].Value.ToLowerInvariant();
            return defaultValue;
        }

        /// <summary>
        /// Accepts true/false in any case, quoted or not, plus 1 and 0 as numbers or strings.
        /// Anything else, including null and 2, gives defaultValue.
        /// </summary>
        public static bool GetBool(string json, string key, bool defaultValue)
        {
            Match m = FindValue(json, key);
            if (!m.Success) return defaultValue;
            string raw = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) || raw == "1") return true;
            if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase) || raw == "0") return false;
            return defaultValue;
        }

        /// <summary>
        /// Only whole numbers parse: 42 and "  42 " both give 42. The values 3.5 and 1e3, numbers
        /// beyond int range and non-numeric strings all give defaultValue.
        /// </summary>
        public static int GetInt(string json, string key, int defaultValue)
        {
            Match m = FindValue(json, key);
            if (!m.Success) return defaultValue;
            string raw = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Success ? m.Groups[1].Value.Trim() : "";
            int value;
            return int.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Returns a number's original text, or a string's raw content when that whole string is
        /// numeric, so "12.50" keeps its trailing zero.
        /// </summary>
        public static string GetNumberString(string json, string key, string defaultValue)
        {
            Match m = FindValue(json, key);
            if (!m.Success) return defaultValue;
            if (m.Groups[2].Success) return m.Groups[2].Value;
            if (m.Groups[1].Success && Regex.IsMatch(m.Groups[1].Value, "^-?\\d+(?:\\.\\d+)?(?:[eE][+-]?\\d+)?$")) return m.Groups[1].Value;
            return defaultValue;
        }

        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        public static string Quote(string s)
        {
            return "\"" + Escape(s) + "\"";
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int code;
                        // With i on the u, the four digits occupy i+1 to i+4, and all of them must
                        // lie inside the string.
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            sb.Append((char)code);
                            i += 4;
                        }
                        else sb.Append('u');
                        break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        public static int FindMatchingBrace(string text, int openIndex)
        {
            return FindMatching(text, openIndex, '{', '}');
        }

        public static int FindMatchingBracket(string text, int openIndex)
        {
            return FindMatching(text, openIndex, '[', ']');
        }

        /// <summary>
        /// Counts only the given bracket pair and skips everything inside strings, escaped quotes
        /// included. Example: for [1,"]",[2]] starting at index 0, the ] inside the string is
        /// ignored, depth goes 1, 2, 1, 0, and 10 is returned. -1 means no match or a bad start
        /// index.
        /// </summary>
        private static int FindMatching(string text, int openIndex, char open, char close)
        {
            if (text == null || openIndex < 0 || openIndex >= text.Length || text[openIndex] != open) return -1;
            int depth = 0;
            bool inString = false;
            for (int i = openIndex; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') inString = true;
                else if (c == open) depth++;
                else if (c == close && --depth == 0) return i;
            }
            return -1;
        }

        /// <summary>"key": [ {…}, {…} ] 中每个对象的原文（全文第一次出现的该键）；没有时返回空列表。</summary>
        public static List<string> GetObjectsInArray(string json, string key)
        {
            var objects = new List<string>();
            if (string.IsNullOrEmpty(json)) return objects;
            // Unlike FindValue, this key match is case-sensitive.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[");
            if (!m.Success) return objects;
            int close = FindMatchingBracket(json, m.Index + m.Length - 1);
            if (close < 0) return objects;
            int pos = m.Index + m.Length;
            while (true)
            {
                int start = json.IndexOf('{', pos);
                if (start < 0 || start > close) break;
                int end = FindMatchingBrace(json, start);
                if (end < 0) break;
                objects.Add(json.Substring(start, end - start + 1));
                // Jumping past each object's end keeps nested objects inside their parent's text
                // instead of listing them as separate entries.
                pos = end + 1;
            }
            return objects;
        }

        public static void UpsertStringField(ref string json, string key, string value, string insertAfterKey)
        {
            // A null value is written as an empty string.
            Upsert(ref json, key, "\"" + Escape(value) + "\"", insertAfterKey);
        }

        public static void UpsertIntField(ref string json, string key, int value, string insertAfterKey)
        {
            // Invariant culture keeps culture-specific signs out of the digits.
            Upsert(ref json, key, value.ToString(CultureInfo.InvariantCulture), insertAfterKey);
        }

        // 已有键：只替换第一次出现的值；没有：插在锚点成员之后（锚点缺失则插在根 { 之后）。
        private static void Upsert(ref string json, string key, string valueJson, string insertAfterKey)
        {
            // Blank input becomes an empty object, so the insert paths below always find a root
            // brace.
            if (string.IsNullOrWhiteSpace(json)) json = "{}";
            Match existing = FindMember(json, key);
            if (existing.Success)
            {
                // Only the value capture is replaced, so the key keeps its original spelling and
                // spacing.
                json = json.Substring(0, existing.Groups[1].Index) + valueJson + json.Substring(existing.Groups[1].Index + existing.Groups[1].Length);
                return;
            }
            string member = "\"" + Escape(key) + "\": " + valueJson;
            Match anchor = string.IsNullOrEmpty(insertAfterKey) ? Match.Empty : FindMember(json, insertAfterKey);
            if (anchor.Success)
            {
                int end = anchor.Index + anchor.Length;
                // If a comma follows the anchor, the new member goes after that comma and brings
                // its own; otherwise it follows the anchor with a leading comma. Example:
                // {"x":1,"y":2} with anchor x becomes {"x":1,\n  "a": 5,"y":2}.
                Match comma = Regex.Match(json.Substring(end), "^\\s*,");
                if (comma.Success)
                    json = json.Substring(0, end + comma.Length) + "\n  " + member + "," + json.Substring(end + comma.Length);
                else
                    json = json.Substring(0, end) + ",\n  " + member + json.Substring(end);
                return;
            }
            int root = json.IndexOf('{');
            // Text with no brace at all is replaced by a new one-member object.
            if (root < 0) { json = "{\n  " + member + "\n}"; return; }
            // An empty {} gets the member on its own line with no comma, giving {\n  "a": 1\n}. A
            // non-empty object gets a trailing comma ahead of its existing first member.
            bool empty = Regex.IsMatch(json.Substring(root + 1), "^\\s*}");
            json = json.Substring(0, root + 1) + "\n  " + member + (empty ? "\n" : ",") + json.Substring(root + 1);
        }

        // 匹配 "key": 值（字符串、数字、布尔、null 或平铺数组），Groups[1] 为值本身。
        private static Match FindMember(string json, string key)
        {
            // Arrays match only when they contain no nested brackets, and object values are never
            // matched.
            string pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\"(?:\\\\.|[^\"\\\\])*\"|-?\\d+(?:\\.\\d+)?(?:[eE][+-]?\\d+)?|true|false|null|\\[[^\\[\\]]*\\])";
            return Regex.Match(json, pattern, RegexOptions.IgnoreCase);
        }
    }
}
