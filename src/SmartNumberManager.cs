/*
 * Defines result holders for AI ranking, prediction and validation, and keeps a per-lottery "plan
 * B" snapshot saved as a small JSON file in the app data directory. It also parses server
 * predictions. Save normalizes the snapshot into fixed ten-slot arrays before writing it
 * atomically. Load reads the file back using regex-based extraction and normalizes again, so
 * callers get full-length arrays. Both share one lock per store instance, and any failure in
 * either is swallowed rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LotteryMonitor {
    internal sealed class SmartAiDynamicRankResult {
        public bool Ok;
        public bool UsedAi;
        public string Error;
        public int[] SchemeOrder = new int[] { 0, 1, 2 };
        public int[] HitCounts = new int[8];
        public string Summary = "";
        public string Feedback = "";
        public readonly Dictionary<int, string> PositionCodes = new Dictionary<int, string>();
        public bool? AiContinueOnMiss;
        public bool? AiContinueOnHit;
        public int[] LocalSchemeOrder = new int[] { 3, 2, 1 };
        public int[] LocalHitCounts = new int[8];
    }

    internal sealed class SmartAiPredictResult {
        public bool Ok;
        public string Error;
        public bool LocalFallback;
        /// <summary>
        /// Ten grid cells, all null until the producer fills them.
        /// </summary>
        public string[] GridCells = new string[10];
    }

    internal sealed class SmartAiValidateResult {
        public bool Ok;
        public string Error;
    }

    static class SmartNumberDeductionStats {
        /// <summary>
        /// Valid scheme indexes are 0 to 17; NormalizeActiveSchemes rejects anything at or above
        /// this count, and SchemeNames has exactly this many entries.
        /// </summary>
        public const int TabCount = 18;

        public static readonly string[] SchemeNames = new string[] {
            "位置查询", "位置动态", "基线对照", "自动切换", "动态捕捉", "近期号码", "位置次数", "AI数据",
            "连号查询", "号码模式",
            "方1", "方2", "方3", "方4", "方5", "方6", "方7", "方8"
        };
    }

    /// <summary>
    /// Each array here has ten slots, and the normalizers below always restore that length after
    /// load or before save.
    /// </summary>
    sealed class SmartNumberPlanBSnapshot {
        public string LotteryCode = "";
        public string PredictionDraw = "";
        public int BaseSchemeIndex = 0;
        public int[] ActiveSchemeIndexes = CreateInactiveSchemes();
        public string[] LastCodes = new string[10];
        public int[] MissStreaks = CreateMissStreaks();

        /// <summary>
        /// -1 marks a slot with no active scheme; normalization also maps out-of-range indexes to
        /// -1.
        /// </summary>
        public static int[] CreateInactiveSchemes() {
            var values = new int[10];
            for (var i = 0; i < values.Length; i++) values[i] = -1;
            return values;
        }

        public static int[] CreateMissStreaks() {
            return new int[10];
        }
    }

    sealed class SmartNumberPlanBRuntimeStore {
        private readonly string _rootDir;
        /// <summary>
        /// Serializes Load and Save within this instance only; it does not coordinate with other
        /// instances or processes.
        /// </summary>
        private readonly object _lock = new object();

        public SmartNumberPlanBRuntimeStore(string rootDir) {
            _rootDir = rootDir ?? "";
            AppDataStore.EnsureReady(_rootDir);
        }

        /// <summary>
        /// A blank code falls back to "UNKNOWN"; otherwise the trimmed code goes straight into the
        /// file name, so " SSC " maps to smart_number_plan_b_SSC.json.
        /// </summary>
        private static string GetStatePath(string rootDir, string lotteryCode) {
            var code = string.IsNullOrWhiteSpace(lotteryCode) ? "UNKNOWN" : lotteryCode.Trim();
            return Path.Combine(AppDataStore.GetDataDirectory(rootDir), "smart_number_plan_b_" + code + ".json");
        }

        public SmartNumberPlanBSnapshot Load(string lotteryCode) {
            lock (_lock) {
                var path = GetStatePath(_rootDir, lotteryCode);
                // A missing file and an unreadable or unparsable file both return null, so callers
                // cannot tell the two apart.
                if (!File.Exists(path)) return null;
                try {
                    return Parse(AtomicFileIo.ReadAllTextShared(path, Encoding.UTF8), lotteryCode);
                } catch {
                    return null;
                }
            }
        }

        public void Save(SmartNumberPlanBSnapshot snapshot) {
            // Snapshots without a lottery code are dropped silently, and write exceptions are
            // swallowed, so a failed save leaves the previous file in place or no file at all.
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.LotteryCode)) return;
            lock (_lock) {
                try {
                    AtomicFileIo.WriteAllTextAtomic(GetStatePath(_rootDir, snapshot.LotteryCode), BuildJson(snapshot), null);
                } catch {
                }
            }
        }

        private static string BuildJson(SmartNumberPlanBSnapshot snapshot) {
            var sb = new StringBuilder(512);
            sb.Append("{\n  \"version\": 1,\n");
            sb.Append("  \"lottery_code\": \"").Append(JsonHelper.Escape(snapshot.LotteryCode ?? "")).Append("\",\n");
            sb.Append("  \"prediction_draw\": \"").Append(JsonHelper.Escape(snapshot.PredictionDraw ?? "")).Append("\",\n");
            // Clamped to 0..17 to match TabCount, so 25 is written as 17 and -3 as 0; Parse
            // applies the same clamp on the way in.
            sb.Append("  \"base_scheme_index\": ").Append(Math.Max(0, Math.Min(17, snapshot.BaseSchemeIndex))).Append(",\n");
            sb.Append("  \"active_scheme_indexes\": ").Append(AppSettings.FormatIntArrayJson(NormalizeActiveSchemes(snapshot.ActiveSchemeIndexes))).Append(",\n");
            sb.Append("  \"miss_streaks\": ").Append(AppSettings.FormatIntArrayJson(NormalizeMissStreaks(snapshot.MissStreaks))).Append(",\n");
            sb.Append("  \"last_codes\": [");
            var last = NormalizeCodes(snapshot.LastCodes);
            for (var i = 0; i < last.Length; i++) {
                if (i > 0) sb.Append(", ");
                sb.Append('"').Append(JsonHelper.Escape(last[i] ?? "")).Append('"');
            }
            sb.Append("]\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Missing keys fall back to defaults: the caller's lottery code, an empty draw, base index
        /// 0, and, through the normalizers, all -1 schemes, zero streaks and empty codes.
        /// </summary>
        private static SmartNumberPlanBSnapshot Parse(string json, string lotteryCode) {
            if (string.IsNullOrWhiteSpace(json)) return null;
            return new SmartNumberPlanBSnapshot {
                LotteryCode = JsonHelper.GetString(json, "lottery_code", lotteryCode ?? ""),
                PredictionDraw = JsonHelper.GetString(json, "prediction_draw", ""),
                BaseSchemeIndex = Math.Max(0, Math.Min(17, JsonHelper.GetInt(json, "base_scheme_index", 0))),
                ActiveSchemeIndexes = NormalizeActiveSchemes(LoadIntArray(json, "active_scheme_indexes")),
                MissStreaks = NormalizeMissStreaks(LoadIntArray(json, "miss_streaks")),
                LastCodes = NormalizeCodes(LoadStringArray(json, "last_codes"))
            };
        }

        /// <summary>
        /// Captures the text between the brackets after the key, matched case-insensitively, and
        /// parses up to ten comma-separated integers. Entries that fail to parse are skipped, so
        /// twelve entries with two bad ones still yield ten values.
        /// </summary>
        private static int[] LoadIntArray(string json, string key) {
            var match = System.Text.RegularExpressions.Regex.Match(
                json ?? "",
                "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\\[([^\\]]*)\\]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            var parts = match.Groups[1].Value.Split(',');
            var values = new int[10];
            var n = 0;
            for (var i = 0; i < parts.Length && n < values.Length; i++) {
                int parsed;
                if (int.TryParse(parts[i].Trim(), out parsed)) values[n++] = parsed;
            }
            // Fewer than ten good values discards the whole array instead of padding it, and the
            // normalizer then substitutes defaults.
            return n == values.Length ? values : null;
        }

        private static string[] LoadStringArray(string json, string key) {
            var match = System.Text.RegularExpressions.Regex.Match(
                json ?? "",
                "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\\[([^\\]]*)\\]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            // Exactly ten quoted items are required; any other count returns null, which
            // normalizes to ten empty strings.
            var items = System.Text.RegularExpressions.Regex.Matches(match.Groups[1].Value, "\"([^\"]*)\"");
            if (items.Count != 10) return null;
            var values = new string[10];
            for (var n = 0; n < values.Length; n++) {
                // Reverses backslash escapes written by JsonHelper.Escape, for example turning \t
                // back into a tab.
                values[n] = System.Text.RegularExpressions.Regex.Unescape(items[n].Groups[1].Value);
            }
            return values;
        }

        /// <summary>
        /// Copies at most the first ten entries; values like 18 or -5 become -1, and slots beyond a
        /// shorter input stay -1.
        /// </summary>
        private static int[] NormalizeActiveSchemes(int[] values) {
            var result = SmartNumberPlanBSnapshot.CreateInactiveSchemes();
            if (values == null) return result;
            for (var i = 0; i < result.Length && i < values.Length; i++)
                result[i] = values[i] >= 0 && values[i] < SmartNumberDeductionStats.TabCount ? values[i] : -1;
            return result;
        }

        /// <summary>
        /// Clamps each streak to 0..99, so 150 becomes 99 and -2 becomes 0; missing slots stay 0.
        /// </summary>
        private static int[] NormalizeMissStreaks(int[] values) {
            var result = SmartNumberPlanBSnapshot.CreateMissStreaks();
            if (values == null) return result;
            for (var i = 0; i < result.Length && i < values.Length; i++)
                result[i] = Math.Max(0, Math.Min(99, values[i]));
            return result;
        }

        /// <summary>
        /// Always returns ten non-null strings, replacing null entries and missing tail slots with
        /// "".
        /// </summary>
        private static string[] NormalizeCodes(string[] values) {
            var result = new string[10];
            for (var i = 0; i < result.Length; i++) result[i] = values == null || i >= values.Length ? "" : (values[i] ?? "");
            return result;
        }
    }

    sealed class SmartNumberServerPrediction {
        public string SchemeName = "";
        public string DrawNumber = "";
        public readonly List<SmartNumberServerPositionPrediction> Positions = new List<SmartNumberServerPositionPrediction>();

        /// <summary>
        /// Linear scan that returns the first row with a matching position, or false with a null
        /// row.
        /// </summary>
        public bool TryGetPosition(int position, out SmartNumberServerPositionPrediction row) {
            for (var i = 0; i < Positions.Count; i++) {
                if (Positions[i].Position == position) {
                    row = Positions[i];
                    return true;
                }
            }
            row = null;
            return false;
        }
    }

    sealed class SmartNumberServerPositionPrediction {
        public int Position;
        public int CenterBall;
        public string Codes = "";
        public List<int> Balls = new List<int>();
        /// <summary>
        /// -1 means the center ball was not found among Balls, the same sentinel
        /// ResolveCenterCodeIndex returns.
        /// </summary>
        public int CenterCodeIndex = -1;
    }

    static class SmartNumberServerPredictionParser {
        /// <summary>
        /// Keeps only digit characters, mapping '0' to ball 10 and '1'-'9' to 1-9, so "12 0x3"
        /// gives [1, 2, 10, 3]. There is no check on how many balls result.
        /// </summary>
        public static List<int> ParseEightCodes(string codes) {
            var balls = new List<int>();
            var s = codes ?? "";
            for (var i = 0; i < s.Length; i++) {
                var ch = s[i];
                if (ch == '0') {
                    balls.Add(10);
                } else if (ch >= '1' && ch <= '9') {
                    balls.Add(ch - '0');
                }
            }
            return balls;
        }

        /// <summary>
        /// Returns the index of the first ball equal to centerBall, or -1 for a null or empty list
        /// or no match. A center of 10 matches a '0' code.
        /// </summary>
        public static int ResolveCenterCodeIndex(List<int> balls, int centerBall) {
            if (balls == null || balls.Count == 0) return -1;
            for (var i = 0; i < balls.Count; i++) {
                if (balls[i] == centerBall) return i;
            }
            return -1;
        }
    }
}
