/*
 * Fetches deduction-scheme data from the configured cloud API over HTTP GET and pulls values out
 * of the JSON text with regular expressions rather than a JSON parser. Both public methods build
 * the URL from CloudApiClient.ResolveApiBase and call FetchJson. They turn any exception or empty
 * body into a false result. One maps round_miss_3 counts onto the slots of
 * SmartNumberDeductionStats.SchemeNames; the other builds a per-position prediction for one
 * scheme.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    /// <summary>
    /// 从服务端拉取推演方案 roundMiss3 统计与最新预测。
    /// </summary>
    internal static class DeductionSchemesClient
    {
        private const int StatsWindowMinutes = 60;

        public static bool TryFetchRoundMiss3Counts(AppSettings settings, out int[] counts)
        {
            // Allocated before any check, so callers always receive an array. Slots for schemes
            // absent from the reply remain 0.
            counts = new int[SmartNumberDeductionStats.TabCount];
            if (settings == null) return false;
            var apiBase = CloudApiClient.ResolveApiBase(settings, "");
            if (string.IsNullOrWhiteSpace(apiBase)) return false;
            var url = apiBase.TrimEnd('/') + "/usage/deduction-schemes/summary?minutes=" +
                StatsWindowMinutes.ToString();
            try
            {
                var json = FetchJson(url);
                if (string.IsNullOrWhiteSpace(json)) return false;
                return TryParseRoundMiss3(json, counts);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 与 GET /usage/deduction-schemes/latest-prediction?scheme= 对齐（代表期 + 单方案 codes）。
        /// </summary>
        public static bool TryFetchLatestPrediction(
            AppSettings settings,
            string schemeName,
            out SmartNumberServerPrediction prediction)
        {
            prediction = null;
            if (settings == null || string.IsNullOrWhiteSpace(schemeName)) return false;
            var apiBase = CloudApiClient.ResolveApiBase(settings, "");
            if (string.IsNullOrWhiteSpace(apiBase)) return false;
            var url = apiBase.TrimEnd('/') + "/usage/deduction-schemes/latest-prediction?scheme=" +
                Uri.EscapeDataString(schemeName.Trim());
            try
            {
                var json = FetchJson(url);
                if (string.IsNullOrWhiteSpace(json)) return false;
                // A parse that finds no positions returns false with an empty prediction object,
                // while an exception leaves prediction null.
                return TryParseLatestPrediction(json, schemeName, out prediction);
            }
            catch
            {
                return false;
            }
        }

        private static string FetchJson(string url)
        {
            // A 12-second limit applies to getting the response and to each stream read.
            // Non-success status codes make GetResponse throw WebException, which the callers
            // catch.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static bool TryParseRoundMiss3(string json, int[] counts)
        {
            var byName = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Match m in Regex.Matches(
                json,
                "\"name\"\\s*:\\s*\"([^\"]+)\"[^\\}]*?\"round_miss_3\"\\s*:\\s*(\\d+)",
                RegexOptions.CultureInvariant))
            {
                if (!m.Success || m.Groups.Count < 3) continue;
                var name = m.Groups[1].Value;
                int v;
                if (int.TryParse(m.Groups[2].Value, out v)) byName[name] = v;
            }
            if (byName.Count == 0) return false;

            bool any = false;
            var schemeNames = SmartNumberDeductionStats.SchemeNames;
            for (int i = 0; i < schemeNames.Length; i++)
            {
                int v;
                // Counts are placed by the index of each name in SchemeNames. The result is true
                // only if at least one name matched.
                if (byName.TryGetValue(schemeNames[i], out v))
                {
                    counts[i] = v;
                    any = true;
                }
            }
            return any;
        }

        private static bool TryParseLatestPrediction(
            string json,
            string schemeName,
            out SmartNumberServerPrediction prediction)
        {
            prediction = new SmartNumberServerPrediction
            {
                SchemeName = schemeName,
                DrawNumber = ExtractJsonString(json, "draw")
            };

            foreach (Match m in Regex.Matches(
                json,
                "\"position\"\\s*:\\s*(\\d+)[^\\}]*?\"center_ball\"\\s*:\\s*(\\d+)[^\\}]*?\"codes\"\\s*:\\s*\"([^\"]*)\"",
                RegexOptions.CultureInvariant))
            {
                if (!m.Success || m.Groups.Count < 4) continue;
                int pos;
                // Positions outside 1 to 10 are skipped without failing the whole reply.
                if (!int.TryParse(m.Groups[1].Value, out pos) || pos < 1 || pos > 10) continue;
                int center;
                // The regex guarantees digits, so this fails only on overflow, leaving center at
                // 0.
                int.TryParse(m.Groups[2].Value, out center);
                var codes = m.Groups[3].Value ?? "";
                var balls = SmartNumberServerPredictionParser.ParseEightCodes(codes);
                prediction.Positions.Add(new SmartNumberServerPositionPrediction
                {
                    Position = pos,
                    CenterBall = center,
                    Codes = codes,
                    Balls = balls,
                    CenterCodeIndex = SmartNumberServerPredictionParser.ResolveCenterCodeIndex(balls, center)
                });
            }

            return prediction.Positions.Count > 0;
        }

        private static string ExtractJsonString(string json, string key)
        {
            var m = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"",
                RegexOptions.CultureInvariant);
            if (!m.Success) return "";
            return m.Groups[1].Value;
        }
    }
}
