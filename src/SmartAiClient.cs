/*
 * Ranks the ten numbers of a draw position, or the numbers linked to one queried number, by asking
 * a chat-completion API, and falls back to local frequency statistics when the reply is unusable.
 * Each API-calling entry point normalises provider and model, checks its inputs, builds a compact
 * Chinese prompt from draw history through StatsAnalysis, sends it through CallChatCompletion (a
 * retry loop around one hand-built HTTP POST), and reads the reply with regexes rather than a JSON
 * parser. A parsed ranking is rejected when it matches either fixed template order; an accepted
 * one is rebuilt so each cell shows the ball and its real occurrence count. Two mutable static
 * fields are shared by every call: ApiUrl redirects all providers to one endpoint, and
 * CaptureDiversifySalt feeds prompt variation and tail swapping. These entry points catch
 * exceptions and report them through the result's Error text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LotteryMonitor
{
    /// <summary>
    /// AI 智能推演：捕捉开奖 10 名位置最多 10 个候选号码（按概率从高到低），默认 DeepSeek Flash（非思考）。
    /// </summary>
    internal static class SmartAiClient
    {
        /// <summary>
        /// Canonical provider keys. NormalizeProvider maps known aliases onto these four, and any
        /// other string, including null or empty, onto the DeepSeek key.
        /// </summary>
        public const string ProviderDeepSeek = "deepseek";
        public const string ProviderDoubao = "doubao";
        public const string ProviderZhipu = "zhipu";
        public const string ProviderSiliconFlow = "siliconflow";
        public const string DoubaoTierLite = "lite";
        public const string DoubaoTierPro = "pro";

        /// <summary>
        /// NormalizeModel returns exactly these strings for case-insensitive matches, so lookups in
        /// DeepSeekModelIds can compare canonical ids with each other.
        /// </summary>
        public const string ModelDeepSeekFlash = "deepseek-v4-flash";
        public const string ModelDeepSeekPro = "deepseek-v4-pro";
        public const string ModelDeepSeekChat = "deepseek-chat";
        public const string ModelDeepSeekReasoner = "deepseek-reasoner";
        /// <summary>
        /// Used by NormalizeModel when a DeepSeek model string is empty;
        /// ShouldDisableDeepSeekThinking also treats it as a non-thinking model.
        /// </summary>
        public const string DefaultModel = ModelDeepSeekFlash;
        /// <summary>
        /// Parallel to DeepSeekModelLabels: label i names id i, and IndexOfDeepSeekModel returns an
        /// index into both arrays.
        /// </summary>
        public static readonly string[] DeepSeekModelIds = new string[]
        {
            ModelDeepSeekFlash,
            ModelDeepSeekPro,
            ModelDeepSeekChat,
            ModelDeepSeekReasoner
        };
        /// <summary>
        /// Must keep the same length and order as DeepSeekModelIds, because UI code can pair the
        /// two arrays by index.
        /// </summary>
        public static readonly string[] DeepSeekModelLabels = new string[]
        {
            "DeepSeek V4 Flash",
            "DeepSeek V4 Pro",
            "DeepSeek Chat",
            "DeepSeek Reasoner"
        };
        /// <summary>
        /// First of three parallel one-element arrays (ids, labels, providers).
        /// IndexOfCaptureOnlyModel compares provider and model pair by pair, so entries at the same
        /// index must belong together.
        /// </summary>
        public static readonly string[] CaptureOnlyModelIds = new string[]
        {
            ModelDeepSeekFlash
        };
        public static readonly string[] CaptureOnlyModelLabels = new string[]
        {
            "DeepSeek V4 Flash"
        };
        public static readonly string[] CaptureOnlyModelProviders = new string[]
        {
            ProviderDeepSeek
        };

        /// <summary>
        /// Mixed into prompts as an "instance" marker and hashed to choose swap slots in
        /// ForceDiversifyTopNUsingAiTail. Both places treat an empty value specially: prompts print
        /// "0" and the swap uses the position number instead of a hash.
        /// </summary>
        public static string CaptureDiversifySalt = "";
        /// <summary>settings.json 的 smart_ai_api_url：非空时所有服务商都发往此地址。</summary>
        public static string ApiUrl = "";

        /// <summary>
        /// A ranking whose ten cells read exactly in this order counts as a template answer and is
        /// rejected, together with the plain 1..10 order checked by IsSequentialTemplateResult.
        /// </summary>
        static readonly int[] TemplateNumberOrder = new int[] { 6, 3, 1, 4, 5, 7, 9, 2, 8, 10 };

        /// <summary>
        /// NormalizeQueryMode maps any value other than "number" (case-insensitive) to position.
        /// ParseCellsArray also reuses the "number" string as a fallback JSON key.
        /// </summary>
        public const string QueryModePosition = "position";
        public const string QueryModeNumber = "number";

        /// <summary>
        /// Simultaneous selects co-occurrence counts and follow selects counts for the next draw.
        /// NormalizeNumberStrategy maps any unknown value to simultaneous.
        /// </summary>
        public const string NumberStrategySimultaneous = "simultaneous";
        public const string NumberStrategyFollow = "follow";

        /// <summary>
        /// Defaults that NormalizeModel substitutes for Zhipu and SiliconFlow when the model is
        /// empty or contains these names.
        /// </summary>
        public const string ModelGlm4Flash = "glm-4-flash";
        public const string ModelQwen25_7B = "Qwen/Qwen2.5-7B-Instruct";

        /// <summary>
        /// Per-provider endpoints chosen by ResolveApiUrl. A non-blank ApiUrl takes precedence over
        /// all of them.
        /// </summary>
        const string DeepSeekApiUrl = "https://api.deepseek.com/chat/completions";
        const string DoubaoApiUrl = "https://ark.cn-beijing.volces.com/api/v3/chat/completions";
        const string ZhipuApiUrl = "https://open.bigmodel.cn/api/paas/v4/chat/completions";
        const string SiliconFlowApiUrl = "https://api.siliconflow.cn/v1/chat/completions";
        const int TimeoutSeconds = 28;
        /// <summary>
        /// Default attempt count for CallChatCompletion. The loop clamps any requested count to
        /// 1..3.
        /// </summary>
        const int MaxRetryAttempts = 2;

        /// <summary>
        /// Trims and lowercases the input, then matches English and Chinese aliases.
        /// ToLowerInvariant leaves CJK text unchanged, so the Chinese aliases still compare equal.
        /// An unrecognised name is treated as DeepSeek, so its requests go to the DeepSeek endpoint
        /// unless ApiUrl is set.
        /// </summary>
        public static string NormalizeProvider(string provider)
        {
            string p = (provider ?? "").Trim().ToLowerInvariant();
            if (p == ProviderDoubao || p == "豆包" || p == "volcengine" || p == "ark" || p == "火山")
            {
                return ProviderDoubao;
            }
            if (p == ProviderZhipu || p == "智谱" || p == "zhipuai" || p == "glm" || p == "bigmodel")
            {
                return ProviderZhipu;
            }
            if (p == ProviderSiliconFlow || p == "硅基" || p == "硅基流动" || p == "silicon")
            {
                return ProviderSiliconFlow;
            }
            return ProviderDeepSeek;
        }

        /// <summary>
        /// Resolves aliases first, so "glm" and "智谱" both give the Zhipu display name and unknown
        /// names give "DeepSeek".
        /// </summary>
        public static string GetProviderDisplayName(string provider)
        {
            string p = NormalizeProvider(provider);
            if (p == ProviderDoubao) return "豆包";
            if (p == ProviderZhipu) return "智谱";
            if (p == ProviderSiliconFlow) return "硅基流动";
            return "DeepSeek";
        }

        /// <summary>
        /// Doubao returns the trimmed string as is, because it carries an endpoint id; it may be
        /// empty, and callers reject that. Zhipu and SiliconFlow fill in their default when empty
        /// and collapse names that contain the default. DeepSeek maps empty input to Flash,
        /// canonicalises the casing of known ids, and keeps unknown names unchanged.
        /// </summary>
        public static string NormalizeModel(string model, string provider)
        {
            string m = (model ?? "").Trim();
            string p = NormalizeProvider(provider);
            if (p == ProviderDoubao)
            {
                return m;
            }
            if (p == ProviderZhipu)
            {
                if (m.Length == 0)
                {
                    return ModelGlm4Flash;
                }
                // Substring match: for example "GLM-4-Flash-latest" contains glm-4-flash and
                // collapses to the bare id.
                if (m.Equals(ModelGlm4Flash, StringComparison.OrdinalIgnoreCase) || m.IndexOf(ModelGlm4Flash, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return ModelGlm4Flash;
                }
                return m;
            }
            if (p == ProviderSiliconFlow)
            {
                if (m.Length == 0)
                {
                    return ModelQwen25_7B;
                }
                // Any name containing "Qwen2.5-7B", such as "qwen2.5-7b-instruct", becomes the
                // full canonical id with its organisation prefix.
                if (m.IndexOf("Qwen2.5-7B", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return ModelQwen25_7B;
                }
                return m;
            }
            if (m.Length == 0)
            {
                return DefaultModel;
            }
            // Aliases: "deepseek-v4" becomes Flash and "DeepSeek-R1" becomes deepseek-reasoner, so
            // later checks only need to look for "reasoner".
            if (m.Equals("deepseek-v4", StringComparison.OrdinalIgnoreCase)) return ModelDeepSeekFlash;
            if (m.Equals(ModelDeepSeekFlash, StringComparison.OrdinalIgnoreCase)) return ModelDeepSeekFlash;
            if (m.Equals(ModelDeepSeekPro, StringComparison.OrdinalIgnoreCase)) return ModelDeepSeekPro;
            if (m.Equals(ModelDeepSeekChat, StringComparison.OrdinalIgnoreCase)) return ModelDeepSeekChat;
            if (m.Equals(ModelDeepSeekReasoner, StringComparison.OrdinalIgnoreCase) || m.Equals("deepseek-r1", StringComparison.OrdinalIgnoreCase)) return ModelDeepSeekReasoner;
            return m;
        }

        /// <summary>
        /// Returns false only when the lowercased name contains "reasoner". Empty, Flash, Pro, Chat
        /// and unknown names all return true. Callers pass normalised names, so an "r1" alias has
        /// already become "deepseek-reasoner" by this point.
        /// </summary>
        public static bool ShouldDisableDeepSeekThinking(string model)
        {
            string m = (model ?? "").Trim().ToLowerInvariant();
            if (m.Length == 0)
            {
                return true;
            }
            if (m == ModelDeepSeekReasoner || m.IndexOf("reasoner", StringComparison.Ordinal) >= 0)
            {
                return false;
            }
            // Flash / V4 / Chat：默认关闭思考，优先速度
            return true;
        }

        /// <summary>
        /// CallChatCompletionOnce uses this to decide whether to send an explicit "enabled"
        /// thinking flag when thinking is not disabled.
        /// </summary>
        public static bool ShouldEnableDeepSeekThinking(string model)
        {
            return !ShouldDisableDeepSeekThinking(model);
        }

        /// <summary>
        /// Normalises the model as DeepSeek and returns its index in DeepSeekModelIds. It returns 0
        /// (the Flash entry) when nothing matches, so an unknown model selects the first option.
        /// </summary>
        public static int IndexOfDeepSeekModel(string model)
        {
            string m = NormalizeModel(model, ProviderDeepSeek);
            for (int i = 0; i < DeepSeekModelIds.Length; i++)
            {
                if (string.Equals(DeepSeekModelIds[i], m, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Each option's model is normalised with its own provider before the comparison, so both
        /// sides are canonical. Both provider and model must match; otherwise the result is 0.
        /// </summary>
        public static int IndexOfCaptureOnlyModel(string provider, string model)
        {
            string p = NormalizeProvider(provider);
            string m = NormalizeModel(model, p);
            for (int i = 0; i < CaptureOnlyModelIds.Length; i++)
            {
                string optionProvider = CaptureOnlyModelProviders[i];
                // Normalising the option side keeps the match working if an option id is stored in
                // a non-canonical alias form.
                string optionModel = NormalizeModel(CaptureOnlyModelIds[i], optionProvider);
                if (string.Equals(optionProvider, p, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(optionModel, m, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return 0;
        }
        /// <summary>
        /// A non-blank ApiUrl is trimmed and returned for every provider. The provider choice then
        /// only affects model normalisation and whether the thinking field is sent.
        /// </summary>
        public static string ResolveApiUrl(string provider)
        {
            if (!string.IsNullOrWhiteSpace(ApiUrl)) return ApiUrl.Trim();
            string p = NormalizeProvider(provider);
            if (p == ProviderDoubao) return DoubaoApiUrl;
            if (p == ProviderZhipu) return ZhipuApiUrl;
            if (p == ProviderSiliconFlow) return SiliconFlowApiUrl;
            return DeepSeekApiUrl;
        }

        /// <summary>
        /// Only DeepSeek gets the thinking field in the request body. This depends on the provider
        /// alone, so it also holds when ApiUrl routes requests elsewhere.
        /// </summary>
        static bool SupportsThinkingControl(string provider)
        {
            return NormalizeProvider(provider) == ProviderDeepSeek;
        }

        /// <summary>
        /// Sends a one-line prompt with max_tokens 16 and JSON mode off, and sets Ok when the body
        /// has no "error" key and no authentication markers. The reply text itself is never checked
        /// for "OK". Network failures become messages through ExtractWebError, and any other
        /// exception becomes its Message text.
        /// </summary>
        public static SmartAiValidateResult ValidateApiKey(string apiKey, string provider, string model)
        {
            SmartAiValidateResult vr = new SmartAiValidateResult();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                vr.Error = "密钥为空";
                return vr;
            }

            string prov = NormalizeProvider(provider);
            string m = NormalizeModel(model, prov);
            // Every non-DeepSeek provider gets thinking disabled; for DeepSeek the model name
            // decides.
            bool disableThinking = prov != ProviderDeepSeek || ShouldDisableDeepSeekThinking(m);
            // Doubao needs its endpoint id as the model, so an empty model fails here without any
            // network call.
            if (prov == ProviderDoubao && m.Length == 0)
            {
                vr.Error = "未填写豆包接入点ID(ep-开头)";
                return vr;
            }

            try
            {
                string resp = CallChatCompletion(apiKey, prov, m, "请只回复OK", 16, false, disableThinking);
                // Here a generic "error" body is checked before the authentication markers, so the
                // API's own message wins when both are present.
                string apiErr = TryExtractApiError(resp);
                if (apiErr != null)
                {
                    vr.Error = apiErr;
                    return vr;
                }

                // Reached only when the body has no "error" key but still contains authentication
                // wording. The default "密钥无效" is used when the body has no message field.
                if (IsAuthError(resp))
                {
                    vr.Error = ExtractApiError(resp, "密钥无效");
                    return vr;
                }

                vr.Ok = true;
                return vr;
            }
            catch (WebException ex)
            {
                // HttpWebRequest reports non-2xx statuses as WebException, so API rejections with
                // an HTTP error code arrive here and the response body is read for a message.
                vr.Error = ExtractWebError(ex);
                return vr;
            }
            catch (Exception ex)
            {
                vr.Error = ex.Message;
                return vr;
            }
        }

        /// <summary>本地统计推演兜底。</summary>
        public static SmartAiPredictResult BuildLocalPredictWithCounts(
            int position,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode)
        {
            // Builds the local hybrid ranking, then rebuilds every cell as the ball plus its
            // count. ApplyActualCountsToResult returns a new object, which is why the
            // LocalFallback flag is set afterwards; setting it before would be lost.
            SmartAiPredictResult r = BuildLocalPredictResult(position, issueCount, records, lotteryCode);
            r = ApplyActualCountsToResult(r, position, issueCount, records, lotteryCode);
            // ApplyActualCountsToResult never returns null; when fewer than ten cells parse it
            // returns a failed result, and that failed result is also flagged as local.
            if (r != null)
            {
                r.LocalFallback = true;
            }
            return r;
        }

        /// <summary>
        /// Number-mode counterpart of BuildLocalPredictWithCounts. It normalises the strategy once
        /// so both steps count the same way, and it does not set LocalFallback.
        /// </summary>
        public static SmartAiPredictResult BuildLocalNumberPredictWithCounts(
            int queryNum,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode,
            string numberStrategy)
        {
            string strategy = NormalizeNumberStrategy(numberStrategy);
            SmartAiPredictResult r = BuildLocalNumberPredictResult(queryNum, issueCount, records, lotteryCode, strategy);
            r = ApplyActualCountsToNumberResult(r, queryNum, issueCount, records, lotteryCode, strategy);
            return r;
        }

        /// <summary>
        /// Sends all position tasks in one request (2048 tokens, JSON mode) and fills Results keyed
        /// by each request's CacheKey. Rows with a template order are dropped, and the rest get
        /// real counts. A partly covered reply can still be Ok, with a "部分任务未返回" note left in
        /// Error.
        /// </summary>
        public static SmartAiBatchPredictResult PredictBatch(
            string apiKey,
            string provider,
            string model,
            List<SmartAiBatchRequest> requests,
            List<DrawRecord> records,
            string lotteryCode)
        {
            SmartAiBatchPredictResult batchResult = new SmartAiBatchPredictResult();
            // Order of checks matters: a missing key fails first, then an empty request list
            // succeeds with no results and no network call, even when records are empty.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                batchResult.Error = "未填写AI密钥";
                return batchResult;
            }
            if (requests == null || requests.Count == 0)
            {
                batchResult.Ok = true;
                return batchResult;
            }
            if (records == null || records.Count == 0)
            {
                batchResult.Error = "暂无开奖数据";
                return batchResult;
            }

            string prov = NormalizeProvider(provider);
            string m = NormalizeModel(model, prov);
            bool disableThinking = prov != ProviderDeepSeek || ShouldDisableDeepSeekThinking(m);
            // Same Doubao endpoint-id check as the other entry points, done before building the
            // prompt.
            if (prov == ProviderDoubao && m.Length == 0)
            {
                batchResult.Error = "未填写豆包接入点ID(ep-开头)";
                return batchResult;
            }

            try
            {
                string prompt = BuildBatchPrompt(requests, records, lotteryCode);
                string resp = CallChatCompletion(apiKey, prov, m, prompt, 2048, true, disableThinking);
                // Authentication markers are checked before the generic "error" key, so key
                // problems fall back to the "密钥无效" default when the body has no message.
                if (IsAuthError(resp))
                {
                    batchResult.Error = ExtractApiError(resp, "密钥无效");
                    return batchResult;
                }

                string apiErr = TryExtractApiError(resp);
                if (apiErr != null)
                {
                    batchResult.Error = apiErr;
                    return batchResult;
                }

                // May replace batchResult: ParseBatchResponse sets Ok only when at least one item
                // parsed into a valid ten-cell ranking.
                batchResult = ParseBatchResponse(resp, requests, batchResult);
                if (!batchResult.Ok)
                {
                    return batchResult;
                }

                // AI 若仍返回 1-10 固定模板，丢弃该行
                foreach (SmartAiBatchRequest req in requests)
                {
                    // The loop walks the request list, not the dictionary, so removing or
                    // replacing entries inside it does not disturb the enumeration.
                    SmartAiPredictResult one;
                    // Requests the AI did not answer are left out of Results; callers see them as
                    // missing keys.
                    if (!batchResult.Results.TryGetValue(req.CacheKey, out one) || one == null || !one.Ok)
                    {
                        continue;
                    }
                    // Template rows are removed rather than replaced with local statistics; any
                    // local fill for them is left to the caller.
                    if (IsTemplateGridResult(one) || IsSequentialTemplateResult(one))
                    {
                        batchResult.Results.Remove(req.CacheKey);
                        continue;
                    }
                    batchResult.Results[req.CacheKey] =
                        ApplyActualCountsToResult(one, req.Position, req.IssueCount, records, lotteryCode);
                }
                // If every parsed row was a template, the batch becomes a failure even though
                // parsing succeeded.
                if (batchResult.Results.Count == 0)
                {
                    batchResult.Ok = false;
                    batchResult.Error = "AI未返回有效结果";
                }
                return batchResult;
            }
            catch (WebException ex)
            {
                batchResult.Error = ExtractWebError(ex);
                return batchResult;
            }
            catch (Exception ex)
            {
                batchResult.Error = ex.Message;
                return batchResult;
            }
        }

        /// <summary>
        /// Only "number" (case-insensitive, trimmed) selects number mode; anything else, including
        /// null, selects position mode.
        /// </summary>
        public static string NormalizeQueryMode(string mode)
        {
            if (string.Equals((mode ?? "").Trim(), QueryModeNumber, StringComparison.OrdinalIgnoreCase))
            {
                return QueryModeNumber;
            }
            return QueryModePosition;
        }

        /// <summary>
        /// Only "follow" selects follow; null, empty and unknown values select simultaneous.
        /// </summary>
        public static string NormalizeNumberStrategy(string strategy)
        {
            if (string.Equals((strategy ?? "").Trim(), NumberStrategyFollow, StringComparison.OrdinalIgnoreCase))
            {
                return NumberStrategyFollow;
            }
            return NumberStrategySimultaneous;
        }

        /// <summary>
        /// Returns "跟随" for follow and "同现" for every other value after normalisation.
        /// </summary>
        public static string GetNumberStrategyDisplayName(string strategy)
        {
            return NormalizeNumberStrategy(strategy) == NumberStrategyFollow ? "跟随" : "同现";
        }

        /// <summary>
        /// Number-mode prediction. It makes at most two API calls, the second with stronger
        /// anti-template wording, and returns at once on any error mentioning the key. When both
        /// replies are rejected it always falls back to local statistics; unlike Predict, this
        /// method has no switch to turn the fallback off.
        /// </summary>
        public static SmartAiPredictResult PredictNumber(
            string apiKey,
            string provider,
            string model,
            int queryNum,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode,
            string numberStrategy)
        {
            SmartAiPredictResult result = new SmartAiPredictResult();
            // Placeholders are filled first so every early error return still shows ten "--"
            // cells.
            for (int i = 0; i < 10; i++)
            {
                result.GridCells[i] = "--";
            }

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                result.Error = "未填写AI密钥";
                return result;
            }

            string prov = NormalizeProvider(provider);
            string m = NormalizeModel(model, prov);
            bool disableThinking = prov != ProviderDeepSeek || ShouldDisableDeepSeekThinking(m);
            if (prov == ProviderDoubao && m.Length == 0)
            {
                result.Error = "未填写豆包接入点ID(ep-开头)";
                return result;
            }

            if (records == null || records.Count == 0)
            {
                result.Error = "暂无开奖数据";
                return result;
            }

            // The accepted range comes from StatsAnalysis for the lottery, so zero-based and
            // one-based lotteries validate differently.
            int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
            if (queryNum < minBall || queryNum > maxBall)
            {
                result.Error = "号码无效";
                return result;
            }

            try
            {
                string strategy = NormalizeNumberStrategy(numberStrategy);
                SmartAiPredictResult apiResult = TryPredictNumberFromApi(
                    apiKey, prov, m, queryNum, issueCount, records, lotteryCode, strategy, disableThinking, false);
                // Key errors are recognised by the substring "密钥" in the error text, which
                // includes the "密钥无效" default. Retrying with the same key cannot succeed, so the
                // error is returned as is.
                if (!string.IsNullOrEmpty(apiResult.Error) && apiResult.Error.IndexOf("密钥", StringComparison.Ordinal) >= 0)
                {
                    return apiResult;
                }

                // IsInvalidAiGridResult covers a failed parse as well as both template orders, so
                // one check decides whether a retry is needed.
                if (!IsInvalidAiGridResult(apiResult))
                {
                    return ApplyActualCountsToNumberResult(apiResult, queryNum, issueCount, records, lotteryCode, strategy);
                }

                // The second attempt sets strongRetry, which adds a line forbidding the 1-10
                // template to the prompt.
                apiResult = TryPredictNumberFromApi(
                    apiKey, prov, m, queryNum, issueCount, records, lotteryCode, strategy, disableThinking, true);
                if (!string.IsNullOrEmpty(apiResult.Error) && apiResult.Error.IndexOf("密钥", StringComparison.Ordinal) >= 0)
                {
                    return apiResult;
                }

                if (!IsInvalidAiGridResult(apiResult))
                {
                    return ApplyActualCountsToNumberResult(apiResult, queryNum, issueCount, records, lotteryCode, strategy);
                }

                // After two rejected replies, the local co-occurrence or follow ranking is used.
                // Network exceptions skip this path and reach the catch blocks below.
                return BuildLocalNumberPredictWithCounts(queryNum, issueCount, records, lotteryCode, strategy);
            }
            catch (WebException ex)
            {
                result.Error = ExtractWebError(ex);
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Position-mode prediction. With preferSpeed it makes a single HTTP attempt (capped
        /// history, 512 tokens, 22 s timeout, temperature 0.2, period-rule prompt). Otherwise it
        /// calls at temperature 0.1 and then once more with a stronger prompt. allowLocalFallback
        /// false turns a final rejection into an error instead of local statistics.
        /// </summary>
        public static SmartAiPredictResult Predict(
            string apiKey,
            string provider,
            string model,
            int position,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode,
            bool allowLocalFallback = true,
            bool preferSpeed = false)
        {
            SmartAiPredictResult result = new SmartAiPredictResult();
            for (int i = 0; i < 10; i++)
            {
                result.GridCells[i] = "--";
            }

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                result.Error = "未填写AI密钥";
                return result;
            }

            string prov = NormalizeProvider(provider);
            string m = NormalizeModel(model, prov);
            bool disableThinking = prov != ProviderDeepSeek || ShouldDisableDeepSeekThinking(m);
            if (prov == ProviderDoubao && m.Length == 0)
            {
                result.Error = "未填写豆包接入点ID(ep-开头)";
                return result;
            }

            if (records == null || records.Count == 0)
            {
                result.Error = "暂无开奖数据";
                return result;
            }

            // Positions are 1-based and capped by the lottery's position count from StatsAnalysis.
            if (position < 1 || position > StatsAnalysis.MaxPosition(lotteryCode))
            {
                result.Error = "位置无效";
                return result;
            }

            try
            {
                if (preferSpeed)
                {
                    // History sent is issueCount clamped to 1..80, with 40 when issueCount is not
                    // positive. For example, 120 gives 80 and 30 gives 30. issueCount itself is
                    // still passed as the declared N, so for 120 the prompt declares N=120 while
                    // sending 80 periods.
                    int speedHistory = Math.Max(1, Math.Min(issueCount > 0 ? issueCount : 40, 80));
                    int speedTokens = 512;
                    int speedTimeoutMs = 22000;
                    // Trailing arguments in order: strongRetry true, temperature 0.2, no frequency
                    // guide, history cap, 512 tokens, 22000 ms, no diversify, ruleByPeriodN true,
                    // and one attempt, so a timeout is not retried.
                    SmartAiPredictResult fastResult = TryPredictPositionFromApi(
                        apiKey, prov, m, position, issueCount, records, lotteryCode, disableThinking, true,
                        0.2, false, speedHistory, speedTokens, speedTimeoutMs, false, true, 1);
                    if (!string.IsNullOrEmpty(fastResult.Error) && fastResult.Error.IndexOf("密钥", StringComparison.Ordinal) >= 0)
                    {
                        return fastResult;
                    }

                    if (!IsInvalidAiGridResult(fastResult))
                    {
                        return ApplyActualCountsToResult(fastResult, position, issueCount, records, lotteryCode);
                    }

                    if (!allowLocalFallback)
                    {
                        // Returns the AI's own error text when there is one, otherwise a generic
                        // "no valid result" message.
                        result.Error = string.IsNullOrEmpty(fastResult.Error) ? "AI未返回有效推演" : fastResult.Error;
                        return result;
                    }
                    return BuildLocalPredictWithCounts(position, issueCount, records, lotteryCode);
                }

                // Default arguments apply: temperature 0.1, 40 periods, 512 tokens, 28000 ms, and
                // two attempts because the timeout is at least 15 s.
                SmartAiPredictResult apiResult = TryPredictPositionFromApi(
                    apiKey, prov, m, position, issueCount, records, lotteryCode, disableThinking, false);
                if (!string.IsNullOrEmpty(apiResult.Error) && apiResult.Error.IndexOf("密钥", StringComparison.Ordinal) >= 0)
                {
                    return apiResult;
                }

                if (!IsInvalidAiGridResult(apiResult))
                {
                    return ApplyActualCountsToResult(apiResult, position, issueCount, records, lotteryCode);
                }

                // AI返回无效时，同一请求内重试一次（强化提示）
                apiResult = TryPredictPositionFromApi(
                    apiKey, prov, m, position, issueCount, records, lotteryCode, disableThinking, true,
                    prov == ProviderZhipu ? 0.45 : 0.25, prov == ProviderZhipu);
                // Same key-error short cut as the first attempt. The retry above raises the
                // temperature to 0.45 and adds the frequency rank hint only for Zhipu.
                if (!string.IsNullOrEmpty(apiResult.Error) && apiResult.Error.IndexOf("密钥", StringComparison.Ordinal) >= 0)
                {
                    return apiResult;
                }

                if (!IsInvalidAiGridResult(apiResult))
                {
                    return ApplyActualCountsToResult(apiResult, position, issueCount, records, lotteryCode);
                }

                // Callers that must not show local numbers as AI output get an error result
                // instead.
                if (!allowLocalFallback)
                {
                    result.Error = string.IsNullOrEmpty(apiResult.Error) ? "AI未返回有效推演" : apiResult.Error;
                    return result;
                }
                return BuildLocalPredictWithCounts(position, issueCount, records, lotteryCode);
            }
            catch (WebException ex)
            {
                result.Error = ExtractWebError(ex);
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Builds the number-mode prompt over the window of issueCount periods. It contains a
        /// header, the strategy count summary, a task line, the whole-draw missing summary, an
        /// optional anti-template line and the JSON format line. For example, 3 and 50 with
        /// simultaneous start "号码3/50期 同现:号码3同现次数:1:…". The header shows the requested count even
        /// when fewer records exist.
        /// </summary>
        static string BuildNumberPrompt(int queryNum, int issueCount, List<DrawRecord> records, string lotteryCode, string numberStrategy, bool strongRetry)
        {
            List<DrawRecord> window = StatsAnalysis.TakeIssues(records, issueCount);
            StringBuilder sb = new StringBuilder(384);
            bool follow = NormalizeNumberStrategy(numberStrategy) == NumberStrategyFollow;
            sb.Append("号码").Append(queryNum).Append('/').Append(issueCount).Append("期 ");
            if (follow)
            {
                sb.Append("跟随:").AppendLine(FormatNumberFrequencySummary(window, queryNum, lotteryCode, numberStrategy));
                sb.Append("任务:号码").Append(queryNum).Append("出现后，推测下一期各号码开出概率，从左到右降序");
            }
            else
            {
                sb.Append("同现:").AppendLine(FormatNumberFrequencySummary(window, queryNum, lotteryCode, numberStrategy));
                sb.Append("任务:号码").Append(queryNum).Append("同现时，推测下一期各号码开出概率，从左到右降序");
            }
            // Missing counts here are per ball anywhere in the draw, not per position, because
            // number mode has no position.
            sb.Append(" 遗漏:").AppendLine(FormatBallMissingSummary(window, lotteryCode));
            if (strongRetry)
            {
                sb.Append("必须依据统计排序，禁止1-10模板。");
            }
            sb.Append(" 返回JSON:{\"cells\":[{\"n\":1},...]} 10项,n为1-10各一次");
            return sb.ToString();
        }

        /// <summary>
        /// Produces "ball:count" pairs separated by spaces, after a label that depends on the
        /// strategy. Balls whose array index falls outside the count array are skipped, so the text
        /// lists only balls the statistics cover.
        /// </summary>
        static string FormatNumberFrequencySummary(
            List<DrawRecord> records,
            int queryNum,
            string lotteryCode,
            string numberStrategy)
        {
            int[] freq = CalcNumberStrategyFreq(records, queryNum, lotteryCode, numberStrategy);
            StringBuilder sb = new StringBuilder();
            sb.Append("号码" + queryNum + (NormalizeNumberStrategy(numberStrategy) == NumberStrategyFollow ? "跟随次数:" : "同现次数:"));
            int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
            bool first = true;
            for (int ball = minBall; ball <= maxBall; ball++)
            {
                // Zero-based lotteries index by the ball itself; one-based ones use ball-1. For
                // example, ball 10 in a one-based lottery reads index 9.
                int idx = StatsAnalysis.IsZeroBasedLottery(lotteryCode) ? ball : ball - 1;
                if (idx >= 0 && idx < freq.Length)
                {
                    if (!first) sb.Append(' ');
                    first = false;
                    sb.Append(ball);
                    sb.Append(':');
                    sb.Append(freq[idx]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Dispatches to the follow or simultaneous counter. ApplyActualCountsToNumberResult and
        /// the prompt both use it, so shown counts match the counts the AI was given.
        /// </summary>
        static int[] CalcNumberStrategyFreq(
            List<DrawRecord> records,
            int queryNum,
            string lotteryCode,
            string numberStrategy)
        {
            if (NormalizeNumberStrategy(numberStrategy) == NumberStrategyFollow)
            {
                return StatsAnalysis.CalcNumberFollowFreq(records, queryNum, lotteryCode);
            }
            return StatsAnalysis.CalcNumberSimultaneousFreq(records, queryNum, lotteryCode);
        }

        /// <summary>
        /// Returns display strings from the hybrid ranking for the chosen strategy. The local
        /// fallback copies the first ten of them into cells.
        /// </summary>
        static string[] CalcNumberStrategyDisplay(
            List<DrawRecord> records,
            int queryNum,
            string lotteryCode,
            string numberStrategy)
        {
            if (NormalizeNumberStrategy(numberStrategy) == NumberStrategyFollow)
            {
                return StatsAnalysis.CalcNumberFollowHybridDisplay(records, queryNum, lotteryCode);
            }
            return StatsAnalysis.CalcNumberSimultaneousHybridDisplay(records, queryNum, lotteryCode);
        }

        /// <summary>
        /// Copies the first ten display strings into cells, so the StatsAnalysis array must have at
        /// least ten entries. Null entries become "--", and those later make the count step fail as
        /// incomplete.
        /// </summary>
        static SmartAiPredictResult BuildLocalNumberPredictResult(
            int queryNum,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode,
            string numberStrategy)
        {
            SmartAiPredictResult r = new SmartAiPredictResult();
            string[] disp = CalcNumberStrategyDisplay(
                StatsAnalysis.TakeIssues(records, issueCount),
                queryNum,
                lotteryCode,
                numberStrategy);
            for (int i = 0; i < 10; i++)
            {
                r.GridCells[i] = disp[i] ?? "--";
            }
            r.Ok = true;
            return r;
        }

        /// <summary>
        /// Parses the leading number of each cell and requires all ten, then recounts over the same
        /// issueCount window so the counts shown never come from the AI. The result is a new
        /// object, so flags on the input are not carried over.
        /// </summary>
        static SmartAiPredictResult ApplyActualCountsToNumberResult(
            SmartAiPredictResult result,
            int queryNum,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode,
            string numberStrategy)
        {
            if (result == null || !result.Ok)
            {
                return FailResult("AI返回无效");
            }

            List<int> balls = new List<int>();
            for (int i = 0; i < 10; i++)
            {
                int b;
                if (TryParseGridCellNumber(result.GridCells[i], out b))
                {
                    balls.Add(b);
                }
            }
            if (balls.Count < 10)
            {
                return FailResult("AI返回号码不完整");
            }

            int[] freq = CalcNumberStrategyFreq(
                StatsAnalysis.TakeIssues(records, issueCount),
                queryNum,
                lotteryCode,
                numberStrategy);

            SmartAiPredictResult fixedResult = new SmartAiPredictResult();
            for (int i = 0; i < 10; i++)
            {
                int ball = balls[i];
                int idx = StatsAnalysis.IsZeroBasedLottery(lotteryCode) ? ball : ball - 1;
                int cnt = idx >= 0 && idx < freq.Length ? freq[idx] : 0;
                // Cell text is ball, newline, count and "次". For example, ball 7 seen 5 times
                // gives "7", a newline, then "5次". TryParseGridCellNumber and
                // ExtractBallOrderFromGridCells read the first line back.
                fixedResult.GridCells[i] = ball + Environment.NewLine + cnt + "次";
            }
            fixedResult.Ok = true;
            return fixedResult;
        }

        /// <summary>
        /// declaredN is issueCount clamped to at least 1, and sendN is the smaller of that and the
        /// history cap. gotN is what TakeIssues actually returns. For example, issueCount 100, cap
        /// 40 and 25 records give "第3名/近25期(设定N=100):". History, missing and frequency summaries
        /// all use the same window.
        /// </summary>
        static string BuildSinglePrompt(
            int position,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode,
            bool strongRetry,
            bool frequencyGuide = false,
            int maxHistoryPeriods = 40,
            bool diversify = false,
            bool ruleByPeriodN = false)
        {
            int declaredN = Math.Max(1, issueCount);
            int sendN = Math.Min(declaredN, Math.Max(1, maxHistoryPeriods));
            List<DrawRecord> window = StatsAnalysis.TakeIssues(records, sendN);
            int gotN = window.Count;
            StringBuilder sb = new StringBuilder(480);
            sb.Append("第").Append(position).Append("名/近").Append(gotN).Append("期(设定N=").Append(declaredN).Append("):");
            // gotN is passed as the count, so the compact history lists exactly the periods in the
            // window, starting from its first record.
            sb.AppendLine(BuildCompactHistory(window, position, gotN, lotteryCode, maxHistoryPeriods));
            sb.Append("遗漏:").AppendLine(FormatPositionMissingSummary(window, position, lotteryCode));
            sb.Append("频次:").AppendLine(FormatPositionFrequencySummary(window, position, lotteryCode));
            // Three mutually exclusive tails: the period-rule wording, otherwise the plain task
            // plus an optional diversify or frequency-hint line.
            if (ruleByPeriodN)
            {
                string salt = string.IsNullOrEmpty(CaptureDiversifySalt) ? "0" : CaptureDiversifySalt;
                sb.Append("规则:必须根据上述近").Append(gotN).Append("期历史，推算下一期第").Append(position)
                    .Append("名开奖号码；按中奖概率从高到低完整排序，1-10各一次；禁止1-10顺序模板；禁止无视历史乱序。");
                sb.Append("分析实例:").Append(salt).Append("；同数据下结合遗漏与走势独立判断，勿机械照抄频次排名。");
            }
            else
            {
                sb.Append("任务:下一期第").Append(position).Append("名号码按概率从高到低排序。");
                if (strongRetry || frequencyGuide)
                {
                    sb.Append("禁止1-10顺序模板。");
                }
                // diversify takes priority: when both diversify and frequencyGuide are set, the
                // anti-template line is still added but the frequency rank hint is left out.
                if (diversify)
                {
                    string salt = string.IsNullOrEmpty(CaptureDiversifySalt) ? "0" : CaptureDiversifySalt;
                    sb.Append("实例:").Append(salt).Append('。');
                    sb.Append("勿照抄频次高低当答案；须结合遗漏与近期走势独立判断。");
                }
                else if (frequencyGuide)
                {
                    sb.Append("参考频次序:").Append(FormatPositionFrequencyRankHint(window, position, lotteryCode)).Append('。');
                }
            }
            // Every variant ends with the same JSON shape, which ParseSingleResponse looks for
            // through its "cells" key.
            sb.Append("JSON:{\"cells\":[{\"n\":号码}x10]} 1-10各一次降序");
            return sb.ToString();
        }

        /// <summary>统计 AI 前 N 个号码与频次前 N 个号码的重合数。</summary>
        static int CountTopNFrequencyOverlap(SmartAiPredictResult result, int position, int issueCount, List<DrawRecord> records, string lotteryCode, int topN)
        {
            if (result == null || result.GridCells == null || topN <= 0)
            {
                return 0;
            }
            List<int> aiOrder = ExtractBallOrderFromGridCells(result.GridCells);
            List<int> freqOrder = GetFrequencyBallOrder(records, position, issueCount, lotteryCode);
            if (aiOrder.Count < topN || freqOrder.Count < topN)
            {
                return 0;
            }
            HashSet<int> freqTop = new HashSet<int>();
            for (int i = 0; i < topN; i++)
            {
                freqTop.Add(freqOrder[i]);
            }
            int overlap = 0;
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < topN; i++)
            {
                int ball = aiOrder[i];
                if (seen.Add(ball) && freqTop.Contains(ball))
                {
                    overlap++;
                }
            }
            return overlap;
        }

        /// <summary>
        /// True only when every one of the AI's first topN balls is in the frequency topN, meaning
        /// the head is the frequency set in some order.
        /// </summary>
        static bool IsTopNFrequencyCopySet(SmartAiPredictResult result, int position, int issueCount, List<DrawRecord> records, string lotteryCode, int topN)
        {
            return CountTopNFrequencyOverlap(result, position, issueCount, records, lotteryCode, topN) >= topN;
        }

        /// <summary>与频次 TopN 重叠过多时，用 AI 结果尾部候选调换前列号码。</summary>
        static SmartAiPredictResult ForceDiversifyTopNUsingAiTail(
            SmartAiPredictResult result,
            int position,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode,
            int topN,
            int maxFreqOverlap)
        {
            // Returns the input unchanged when fewer than ten balls parse or the overlap is
            // already within maxFreqOverlap. Otherwise it makes up to six passes, each swapping
            // one overlapping head ball with a tail ball. The rebuilt ranking then goes through
            // ApplyActualCountsToResult, so the returned cells carry counts.
            if (result == null || result.GridCells == null || topN <= 0)
            {
                return result;
            }
            List<int> order = ExtractBallOrderFromGridCells(result.GridCells);
            if (order.Count < 10)
            {
                return result;
            }
            List<int> freqOrder = GetFrequencyBallOrder(records, position, issueCount, lotteryCode);
            HashSet<int> freqTop = new HashSet<int>();
            // The frequency set may hold fewer than topN balls when the lottery range is smaller;
            // the bound on freqOrder.Count keeps the loop in range.
            for (int i = 0; i < topN && i < freqOrder.Count; i++)
            {
                freqTop.Add(freqOrder[i]);
            }

            // Local function over the captured freqTop and topN. Each pass calls it again, so the
            // loop condition sees the effect of the previous swap.
            int CountOverlap(List<int> head)
            {
                int overlap = 0;
                HashSet<int> seen = new HashSet<int>();
                for (int i = 0; i < head.Count && i < topN; i++)
                {
                    if (seen.Add(head[i]) && freqTop.Contains(head[i]))
                    {
                        overlap++;
                    }
                }
                return overlap;
            }

            if (CountOverlap(order) <= maxFreqOverlap)
            {
                return result;
            }

            // The salt is a string hash, or the position when no salt is set. Its absolute value
            // later picks the starting tail slot, so different salts rotate the choice.
            int salt = string.IsNullOrEmpty(CaptureDiversifySalt) ? position : CaptureDiversifySalt.GetHashCode();
            for (int pass = 0; pass < 6 && CountOverlap(order) > maxFreqOverlap; pass++)
            {
                int posTail = -1;
                // Scans the head from the back, so the lowest-ranked overlapping ball is moved
                // first and the top picks stay longest.
                for (int i = topN - 1; i >= 0; i--)
                {
                    if (freqTop.Contains(order[i]))
                    {
                        posTail = i;
                        break;
                    }
                }
                if (posTail < 0)
                {
                    break;
                }

                int replacePos = -1;
                // The bucket is the tail length. When topN is 10 or more it is not positive, no
                // candidate is found, and the pass loop stops through the replacePos check.
                int bucket = order.Count - topN;
                for (int off = 0; off < bucket; off++)
                {
                    // Rotates through the tail starting from a salted offset. For example, topN 3,
                    // bucket 7, salt 12, pass 0, offset 0 and position 2 give 3 + 14 % 7 = slot 3.
                    // The pass*3 term moves the start on each pass.
                    int p = topN + (Math.Abs(salt) + pass * 3 + off + position) % bucket;
                    int cand = order[p];
                    bool dupInTop = false;
                    for (int j = 0; j < topN; j++)
                    {
                        if (order[j] == cand) { dupInTop = true; break; }
                    }
                    bool candInFreqTop = freqTop.Contains(cand);
                    if (!dupInTop && !candInFreqTop)
                    {
                        replacePos = p;
                        break;
                    }
                    // Keeps the first non-duplicate candidate as a fallback even if it is a
                    // frequency-top ball. Swapping it does not lower the overlap, but the pass
                    // count still bounds the loop.
                    if (!dupInTop && replacePos < 0)
                    {
                        replacePos = p;
                    }
                }
                if (replacePos < 0)
                {
                    break;
                }

                // A swap keeps the order a permutation of the same balls; only the head membership
                // changes.
                int tmp = order[posTail];
                order[posTail] = order[replacePos];
                order[replacePos] = tmp;
            }

            SmartAiPredictResult rebuilt = new SmartAiPredictResult();
            for (int i = 0; i < 10; i++)
            {
                // Cells are rebuilt as bare numbers because ApplyActualCountsToResult parses them
                // and appends fresh counts.
                rebuilt.GridCells[i] = i < order.Count ? order[i].ToString() : "--";
            }
            rebuilt.Ok = true;
            rebuilt.LocalFallback = false;
            return ApplyActualCountsToResult(rebuilt, position, issueCount, records, lotteryCode);
        }

        /// <summary>
        /// Reads the first line of each cell, skips "--", blanks, non-numbers and values outside
        /// 0..10, and maps 0 to 10. It stops at ten entries. For example, a cell "0" followed by
        /// "3次" yields 10.
        /// </summary>
        static List<int> ExtractBallOrderFromGridCells(string[] gridCells)
        {
            List<int> order = new List<int>();
            if (gridCells == null)
            {
                return order;
            }
            for (int i = 0; i < gridCells.Length && order.Count < 10; i++)
            {
                string raw = gridCells[i] ?? "";
                int nl = raw.IndexOfAny(new char[] { '\r', '\n' });
                if (nl >= 0)
                {
                    raw = raw.Substring(0, nl);
                }
                raw = raw.Trim();
                if (raw == "--" || raw.Length == 0)
                {
                    continue;
                }
                int ball;
                if (!int.TryParse(raw, out ball) || ball < 0 || ball > 10)
                {
                    continue;
                }
                order.Add(ball == 0 ? 10 : ball);
            }
            return order;
        }

        /// <summary>
        /// Sorts balls by count descending, then by ball ascending for ties, over the issueCount
        /// window (at least one period). For non-zero-based lotteries 0 is mapped to 10, matching
        /// ExtractBallOrderFromGridCells.
        /// </summary>
        static List<int> GetFrequencyBallOrder(List<DrawRecord> records, int position, int issueCount, string lotteryCode)
        {
            List<DrawRecord> window = StatsAnalysis.TakeIssues(records, Math.Max(1, issueCount));
            int[] raw = StatsAnalysis.CalcPositionFrequency(window, position, lotteryCode);
            int min = StatsAnalysis.MinBallNumber(lotteryCode);
            int max = StatsAnalysis.MaxBallNumber(lotteryCode);
            List<KeyValuePair<int, int>> pairs = new List<KeyValuePair<int, int>>();
            for (int ball = min; ball <= max; ball++)
            {
                int idx = StatsAnalysis.IsZeroBasedLottery(lotteryCode) ? ball : ball - 1;
                int cnt = idx >= 0 && idx < raw.Length ? raw[idx] : 0;
                pairs.Add(new KeyValuePair<int, int>(ball, cnt));
            }
            // List.Sort is not stable, so the explicit tie-break on ball number keeps equal counts
            // in a fixed order. For example, 3 and 7 both seen 5 times always list 3 first.
            pairs.Sort(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b)
            {
                int c = b.Value.CompareTo(a.Value);
                if (c == 0)
                {
                    return a.Key.CompareTo(b.Key);
                }
                return c;
            });
            List<int> order = new List<int>(pairs.Count);
            for (int i = 0; i < pairs.Count; i++)
            {
                int ball = pairs[i].Key;
                if (!StatsAnalysis.IsZeroBasedLottery(lotteryCode) && ball == 0)
                {
                    ball = 10;
                }
                order.Add(ball);
            }
            return order;
        }

        /// <summary>
        /// Same count-then-ball sort as GetFrequencyBallOrder, but over records the caller has
        /// already windowed, and with no 0-to-10 mapping. Balls are joined with commas for the
        /// prompt hint.
        /// </summary>
        static string FormatPositionFrequencyRankHint(List<DrawRecord> records, int position, string lotteryCode)
        {
            int[] raw = StatsAnalysis.CalcPositionFrequency(records, position, lotteryCode);
            int min = StatsAnalysis.MinBallNumber(lotteryCode);
            int max = StatsAnalysis.MaxBallNumber(lotteryCode);
            List<KeyValuePair<int, int>> pairs = new List<KeyValuePair<int, int>>();
            for (int ball = min; ball <= max; ball++)
            {
                int idx = StatsAnalysis.IsZeroBasedLottery(lotteryCode) ? ball : ball - 1;
                int cnt = idx >= 0 && idx < raw.Length ? raw[idx] : 0;
                pairs.Add(new KeyValuePair<int, int>(ball, cnt));
            }
            pairs.Sort(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b)
            {
                int c = b.Value.CompareTo(a.Value);
                if (c == 0)
                {
                    return a.Key.CompareTo(b.Key);
                }
                return c;
            });
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < pairs.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(pairs[i].Key);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Per-position missing counts as comma-separated "ball:periods" pairs. Balls outside the
        /// returned array are skipped.
        /// </summary>
        static string FormatPositionMissingSummary(List<DrawRecord> records, int position, string lotteryCode)
        {
            int[] missing = StatsAnalysis.CalcMissingAtPosition(records, position, lotteryCode);
            StringBuilder sb = new StringBuilder();
            sb.Append("各号码遗漏期数:");
            int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
            bool first = true;
            for (int ball = minBall; ball <= maxBall; ball++)
            {
                int idx = StatsAnalysis.IsZeroBasedLottery(lotteryCode) ? ball : ball - 1;
                if (idx >= 0 && idx < missing.Length)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(ball).Append(':').Append(missing[idx]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whole-draw missing counts for number mode, with the same formatting and skipping rules
        /// as the per-position summary.
        /// </summary>
        static string FormatBallMissingSummary(List<DrawRecord> records, string lotteryCode)
        {
            int[] missing = StatsAnalysis.CalcBallMissingAnywhere(records, lotteryCode);
            StringBuilder sb = new StringBuilder();
            sb.Append("各号码遗漏期数:");
            int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
            bool first = true;
            for (int ball = minBall; ball <= maxBall; ball++)
            {
                int idx = StatsAnalysis.IsZeroBasedLottery(lotteryCode) ? ball : ball - 1;
                if (idx >= 0 && idx < missing.Length)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(ball).Append(':').Append(missing[idx]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the position prompt, picks the attempt count, calls the API, then checks
        /// authentication, then generic errors, then parses. Network exceptions are not caught here
        /// and propagate to Predict.
        /// </summary>
        static SmartAiPredictResult TryPredictPositionFromApi(
            string apiKey,
            string provider,
            string model,
            int position,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode,
            bool disableThinking,
            bool strongRetry,
            double temperature = 0.1,
            bool frequencyGuide = false,
            int maxHistoryPeriods = 40,
            int maxTokens = 512,
            int timeoutMs = 28000,
            bool diversify = false,
            bool ruleByPeriodN = false,
            int maxAttemptsOverride = 0)
        {
            SmartAiPredictResult result = new SmartAiPredictResult();
            for (int i = 0; i < 10; i++)
            {
                result.GridCells[i] = "--";
            }

            string prompt = BuildSinglePrompt(position, issueCount, records, lotteryCode, strongRetry, frequencyGuide, maxHistoryPeriods, diversify, ruleByPeriodN);
            // A positive override wins; otherwise timeouts under 15 s get one attempt and longer
            // ones two. For example, the speed path passes 22000 ms with override 1, giving one
            // attempt.
            int maxAttempts = maxAttemptsOverride > 0 ? maxAttemptsOverride : (timeoutMs < 15000 ? 1 : 2);
            string resp = CallChatCompletion(
                apiKey,
                provider,
                model,
                prompt,
                maxTokens,
                true,
                disableThinking,
                temperature,
                maxAttempts,
                timeoutMs);
            if (IsAuthError(resp))
            {
                result.Error = ExtractApiError(resp, "密钥无效");
                return result;
            }

            string apiErr = TryExtractApiError(resp);
            if (apiErr != null)
            {
                result.Error = apiErr;
                return result;
            }

            return ParseSingleResponse(resp, result);
        }

        /// <summary>
        /// Number-mode counterpart with fixed settings: 512 tokens, JSON mode, temperature 0.1, two
        /// attempts and a 28 s timeout.
        /// </summary>
        static SmartAiPredictResult TryPredictNumberFromApi(
            string apiKey,
            string provider,
            string model,
            int queryNum,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode,
            string numberStrategy,
            bool disableThinking,
            bool strongRetry)
        {
            SmartAiPredictResult result = new SmartAiPredictResult();
            for (int i = 0; i < 10; i++)
            {
                result.GridCells[i] = "--";
            }

            string prompt = BuildNumberPrompt(queryNum, issueCount, records, lotteryCode, numberStrategy, strongRetry);
            string resp = CallChatCompletion(apiKey, provider, model, prompt, 512, true, disableThinking);
            if (IsAuthError(resp))
            {
                result.Error = ExtractApiError(resp, "密钥无效");
                return result;
            }

            string apiErr = TryExtractApiError(resp);
            if (apiErr != null)
            {
                result.Error = apiErr;
                return result;
            }

            return ParseSingleResponse(resp, result);
        }

        /// <summary>
        /// Per-position occurrence counts as "ball:count" pairs. The prompt, the rank hint and the
        /// displayed counts all derive from CalcPositionFrequency.
        /// </summary>
        static string FormatPositionFrequencySummary(List<DrawRecord> records, int position, string lotteryCode)
        {
            int[] freq = StatsAnalysis.CalcPositionFrequency(records, position, lotteryCode);
            StringBuilder sb = new StringBuilder();
            sb.Append("各号码出现次数:");
            int minBall = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxBall = StatsAnalysis.MaxBallNumber(lotteryCode);
            bool first = true;
            for (int ball = minBall; ball <= maxBall; ball++)
            {
                int idx = StatsAnalysis.IsZeroBasedLottery(lotteryCode) ? ball : ball - 1;
                if (idx >= 0 && idx < freq.Length)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(ball).Append(':').Append(freq[idx]);
                }
            }
            return sb.ToString();
        }

        /// <summary>本地统计：取最近 N 期的位置混合排序结果。</summary>
        static SmartAiPredictResult BuildLocalPredictResult(
            int position,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode)
        {
            SmartAiPredictResult result = new SmartAiPredictResult();
            List<DrawRecord> window = StatsAnalysis.TakeIssues(records, issueCount);
            // Reads the first ten display strings, so the hybrid display array must have at least
            // ten entries; nulls become "--".
            string[] disp = StatsAnalysis.CalcPositionHybridDisplay(window, position, lotteryCode);
            for (int i = 0; i < 10; i++)
            {
                result.GridCells[i] = disp[i] ?? "--";
            }
            result.Ok = true;
            return result;
        }

        /// <summary>
        /// A null or failed result is invalid; an Ok result is invalid only when it matches one of
        /// the two template orders.
        /// </summary>
        static bool IsInvalidAiGridResult(SmartAiPredictResult result)
        {
            if (result == null || !result.Ok)
            {
                return true;
            }
            return IsTemplateGridResult(result) || IsSequentialTemplateResult(result);
        }

        /// <summary>
        /// Position-mode twin of ApplyActualCountsToNumberResult. It requires ten parsable cells
        /// and recounts frequencies over the issueCount window for that position.
        /// </summary>
        static SmartAiPredictResult ApplyActualCountsToResult(
            SmartAiPredictResult result,
            int position,
            int issueCount,
            List<DrawRecord> records,
            string lotteryCode)
        {
            if (result == null || !result.Ok)
            {
                return FailResult("AI返回无效");
            }

            List<int> balls = new List<int>();
            for (int i = 0; i < 10; i++)
            {
                int b;
                if (TryParseGridCellNumber(result.GridCells[i], out b))
                {
                    balls.Add(b);
                }
            }
            if (balls.Count < 10)
            {
                return FailResult("AI返回号码不完整");
            }

            // Counts come from local history and not from the AI, so the number shown under each
            // ball always reflects the actual draws.
            int[] freq = StatsAnalysis.CalcPositionFrequency(
                StatsAnalysis.TakeIssues(records, issueCount),
                position,
                lotteryCode);

            SmartAiPredictResult fixedResult = new SmartAiPredictResult();
            for (int i = 0; i < 10; i++)
            {
                int ball = balls[i];
                int idx = StatsAnalysis.IsZeroBasedLottery(lotteryCode) ? ball : ball - 1;
                int cnt = idx >= 0 && idx < freq.Length ? freq[idx] : 0;
                fixedResult.GridCells[i] = ball + Environment.NewLine + cnt + "次";
            }
            fixedResult.Ok = true;
            return fixedResult;
        }

        /// <summary>
        /// True only when all ten cells parse and read 1,2,…,10 in order. Any placeholder or
        /// unparsable cell makes it false.
        /// </summary>
        static bool IsSequentialTemplateResult(SmartAiPredictResult result)
        {
            if (result == null || result.GridCells == null)
            {
                return false;
            }
            for (int i = 0; i < 10; i++)
            {
                int b;
                if (!TryParseGridCellNumber(result.GridCells[i], out b) || b != i + 1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same check against TemplateNumberOrder. A single differing or unparsable cell clears the
        /// match.
        /// </summary>
        static bool IsTemplateGridResult(SmartAiPredictResult result)
        {
            if (result == null || result.GridCells == null)
            {
                return false;
            }
            for (int i = 0; i < 10; i++)
            {
                int num;
                if (!TryParseGridCellNumber(result.GridCells[i], out num) || num != TemplateNumberOrder[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Splits on CR and LF, dropping empty parts, and parses the first line. For example, "7",
        /// newline, "5次" gives 7, while "--" and blanks fail.
        /// </summary>
        static bool TryParseGridCellNumber(string cellText, out int number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(cellText) || cellText == "--")
            {
                return false;
            }
            string[] lines = cellText.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 0 && int.TryParse(lines[0].Trim(), out number);
        }

        /// <summary>
        /// Narrows the content to the first balanced {...} block, finds the "cells" key, takes its
        /// balanced [...] array and hands it to ParseCellsArray. On success it returns the new
        /// object from ParseCellsArray; the passed result is only used for error returns.
        /// </summary>
        static SmartAiPredictResult ParseSingleResponse(string apiJson, SmartAiPredictResult result)
        {
            string content = ExtractAssistantContent(apiJson);
            if (string.IsNullOrWhiteSpace(content))
            {
                result.Error = "AI返回为空";
                return result;
            }

            int braceStart = content.IndexOf('{');
            if (braceStart >= 0)
            {
                int braceEnd = JsonHelper.FindMatchingBrace(content, braceStart);
                if (braceEnd > braceStart)
                {
                    // Trims prose or code fences around the JSON. If no matching brace is found,
                    // the whole content is searched.
                    content = content.Substring(braceStart, braceEnd - braceStart + 1);
                }
            }

            // A case-insensitive text search, not a JSON lookup: the first "cells" occurrence
            // anywhere in the trimmed content is used.
            int cellsIdx = content.IndexOf("\"cells\"", StringComparison.OrdinalIgnoreCase);
            if (cellsIdx < 0)
            {
                result.Error = "AI返回格式无效";
                return result;
            }
            int arrStart = content.IndexOf('[', cellsIdx);
            int arrEnd = arrStart >= 0 ? JsonHelper.FindMatchingBracket(content, arrStart) : -1;
            if (arrStart < 0 || arrEnd <= arrStart)
            {
                result.Error = "AI返回缺少cells";
                return result;
            }

            return ParseCellsArray(content.Substring(arrStart, arrEnd - arrStart + 1));
        }

        /// <summary>
        /// Failed result with ten "--" placeholders, so grids never show stale numbers after an
        /// error.
        /// </summary>
        static SmartAiPredictResult FailResult(string error)
        {
            SmartAiPredictResult r = new SmartAiPredictResult();
            for (int i = 0; i < 10; i++)
            {
                r.GridCells[i] = "--";
            }
            r.Error = error;
            return r;
        }

        /// <summary>
        /// One shared header (lottery code, the draw number of the first record, total periods),
        /// one "T&lt;i&gt;: p= n= 历史=" line per task, then JSON instructions. The n value sent is
        /// the requested count clamped to at least 1, and ParseBatchResponse uses it to match
        /// replies.
        /// </summary>
        static string BuildBatchPrompt(List<SmartAiBatchRequest> requests, List<DrawRecord> records, string lotteryCode)
        {
            StringBuilder sb = new StringBuilder();
            string latest = records != null && records.Count > 0 ? (records[0].DrawNumber ?? "") : "";
            int historyCount = records != null ? records.Count : 0;
            sb.AppendLine("彩种:" + lotteryCode + " 最新已开期号:" + latest + " 数据库历史开奖共" + historyCount + "期。");
            sb.AppendLine("规则:对第1名至第10名分别独立分析——根据已知的历史数据，分析下一期该名次中奖概率最高的号码，按概率从高到低排序。禁止1-10固定模板。");
            sb.AppendLine("任务列表:");
            for (int i = 0; i < requests.Count; i++)
            {
                SmartAiBatchRequest req = requests[i];
                int count = Math.Max(1, req.IssueCount);
                // History is cut from the full record list, at most 20 values per task, no matter
                // how large n is.
                string history = BuildCompactHistory(records, req.Position, count, lotteryCode, 20);
                sb.Append("T").Append(i + 1)
                    .Append(": p=").Append(req.Position)
                    .Append(" n=").Append(count)
                    .Append(" 历史=").Append(history)
                    .AppendLine();
            }
            sb.AppendLine();
            sb.AppendLine("只返回JSON:{\"items\":[{\"p\":名次,\"n\":期数,\"cells\":[{\"n\":号码},...]}]}");
            sb.AppendLine("要求: items必须覆盖全部任务的p；每个cells正好10项且1-10各一次；按概率降序；禁止固定模板。");
            return sb.ToString();
        }

        /// <summary>
        /// Sends min(issueCount, record count, max(1, maxPeriods)) balls from index 0 onward,
        /// separated by commas. For example, 30 requested, 100 records and a cap of 20 give 20
        /// values; no records give "".
        /// </summary>
        static string BuildCompactHistory(List<DrawRecord> records, int position, int issueCount, string lotteryCode, int maxPeriods = 40)
        {
            int n = Math.Min(issueCount, records != null ? records.Count : 0);
            n = Math.Min(n, Math.Max(1, maxPeriods));
            if (n <= 0)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(n * 2);
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(GetBallAtPosition(records[i], position, lotteryCode));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Position is 1-based. A null record, null numbers or an out-of-range position yields 0,
        /// which then appears in the history text.
        /// </summary>
        static int GetBallAtPosition(DrawRecord record, int position, string lotteryCode)
        {
            if (record == null || record.Numbers == null)
            {
                return 0;
            }
            if (position < 1 || position > record.Numbers.Count)
            {
                return 0;
            }
            return StatsAnalysis.ParseRecordBallNumber(record.Numbers[position - 1], lotteryCode);
        }

        /// <summary>
        /// Finds items whose keys come in the order p, n, cells. Only when none match does it try
        /// the p, cells pattern, and whichever pattern matched first is used for the whole loop.
        /// Each item maps to a request by "pos|n", then by position alone. The first valid item per
        /// CacheKey wins, and partial coverage is Ok with a note in Error.
        /// </summary>
        static SmartAiBatchPredictResult ParseBatchResponse(string apiJson, List<SmartAiBatchRequest> requests, SmartAiBatchPredictResult batchResult)
        {
            string content = ExtractAssistantContent(apiJson);
            if (string.IsNullOrWhiteSpace(content))
            {
                batchResult.Error = "AI返回为空";
                return batchResult;
            }

            int braceStart = content.IndexOf('{');
            if (braceStart >= 0)
            {
                int braceEnd = JsonHelper.FindMatchingBrace(content, braceStart);
                if (braceEnd > braceStart)
                {
                    content = content.Substring(braceStart, braceEnd - braceStart + 1);
                }
            }

            // Key order matters: an item written as {"cells":…,"p":…} or with extra keys before
            // cells is not matched.
            string pattern = "\\{\\s*\"p\"\\s*:\\s*(\\d+)\\s*,\\s*\"n\"\\s*:\\s*(\\d+)\\s*,\\s*\"cells\"\\s*:\\s*\\[";
            Match itemMatch = Regex.Match(content, pattern, RegexOptions.IgnoreCase);
            if (!itemMatch.Success)
            {
                pattern = "\\{\\s*\"p\"\\s*:\\s*(\\d+)\\s*,\\s*\"cells\"\\s*:\\s*\\[";
                itemMatch = Regex.Match(content, pattern, RegexOptions.IgnoreCase);
            }
            if (!itemMatch.Success)
            {
                batchResult.Error = "AI返回格式无效";
                return batchResult;
            }

            Dictionary<string, SmartAiBatchRequest> byKey = new Dictionary<string, SmartAiBatchRequest>();
            Dictionary<int, SmartAiBatchRequest> byPosition = new Dictionary<int, SmartAiBatchRequest>();
            foreach (SmartAiBatchRequest r in requests)
            {
                // Later requests with the same position and count overwrite earlier ones in byKey.
                // byPosition keeps the first request per position.
                byKey[r.Position + "|" + r.IssueCount] = r;
                if (!byPosition.ContainsKey(r.Position))
                {
                    byPosition[r.Position] = r;
                }
            }

            int matched = 0;
            while (itemMatch.Success)
            {
                int pos = int.Parse(itemMatch.Groups[1].Value);
                // The fallback pattern has a single capture group, so Groups.Count is 2 and issue
                // becomes -1, forcing the lookup by position alone.
                int issue = (
                    itemMatch.Groups.Count > 2 &&
                    itemMatch.Groups[2].Success &&
                    itemMatch.Groups[2].Value.Length > 0
                ) ? int.Parse(itemMatch.Groups[2].Value) : -1;
                string key = pos + "|" + issue;

                SmartAiBatchRequest matchedReq = null;
                if (issue > 0)
                {
                    byKey.TryGetValue(key, out matchedReq);
                }
                if (matchedReq == null)
                {
                    byPosition.TryGetValue(pos, out matchedReq);
                }

                // The match ends with the '[' that opens cells, so its last character is where the
                // balanced bracket scan starts.
                int arrOpen = itemMatch.Index + itemMatch.Length - 1;
                int arrClose = JsonHelper.FindMatchingBracket(content, arrOpen);
                if (arrClose > arrOpen && matchedReq != null)
                {
                    string cellsJson = content.Substring(arrOpen, arrClose - arrOpen + 1);
                    SmartAiPredictResult one = ParseCellsArray(cellsJson);
                    // Duplicates for the same CacheKey are ignored, so the first valid ranking the
                    // AI gives for a task is kept.
                    if (one.Ok && !batchResult.Results.ContainsKey(matchedReq.CacheKey))
                    {
                        batchResult.Results[matchedReq.CacheKey] = one;
                        matched++;
                    }
                }

                itemMatch = itemMatch.NextMatch();
            }

            if (matched == 0)
            {
                batchResult.Error = "AI未返回有效结果";
                return batchResult;
            }

            batchResult.Ok = true;
            if (matched < requests.Count)
            {
                batchResult.Error = "部分任务未返回，已补算 " + matched + "/" + requests.Count;
            }
            return batchResult;
        }

        /// <summary>
        /// First reads each {...} object for an n, number or ball value in 1..10. If that gives
        /// fewer than ten entries, it restarts and takes the first ten bare numbers 1..10 in the
        /// text. Only the first ten entries are checked, and they must be distinct. For example,
        /// [3,7,1,…] without objects is read by the fallback.
        /// </summary>
        static SmartAiPredictResult ParseCellsArray(string cellsJson)
        {
            SmartAiPredictResult result = new SmartAiPredictResult();
            for (int i = 0; i < 10; i++)
            {
                result.GridCells[i] = "--";
            }

            List<KeyValuePair<int, int>> entries = new List<KeyValuePair<int, int>>();
            string normalized = cellsJson ?? "";
            MatchCollection objectMatches = Regex.Matches(normalized, "\\{[^\\}]+\\}", RegexOptions.IgnoreCase);
            foreach (Match cm in objectMatches)
            {
                string inner = cm.Value;
                int n = ExtractJsonInt(inner, "n", -1);
                if (n < 1 || n > 10)
                {
                    n = ExtractJsonInt(inner, QueryModeNumber, -1);
                    if (n < 1 || n > 10)
                    {
                        n = ExtractJsonInt(inner, "ball", -1);
                    }
                }
                if (n >= 1 && n <= 10)
                {
                    entries.Add(new KeyValuePair<int, int>(n, 0));
                }
            }

            if (entries.Count < 10)
            {
                entries.Clear();
                // The lookarounds stop matches inside longer numbers or decimals, so "12" and
                // "1.5" contribute nothing.
                MatchCollection numMatches = Regex.Matches(normalized, "(?<![\\d.])([1-9]|10)(?![\\d.])");
                foreach (Match cm in numMatches)
                {
                    int n;
                    if (int.TryParse(cm.Groups[1].Value, out n) && n >= 1 && n <= 10)
                    {
                        entries.Add(new KeyValuePair<int, int>(n, 0));
                        if (entries.Count >= 10)
                        {
                            break;
                        }
                    }
                }
            }

            if (entries.Count < 10)
            {
                result.Error = "cells不足10个(实际" + entries.Count + "个)";
                return result;
            }

            // Indexed by ball value 1..10. A repeated ball fails the whole ranking rather than
            // being skipped.
            bool[] seen = new bool[11];
            for (int i = 0; i < 10; i++)
            {
                int num = entries[i].Key;
                if (num < 1 || num > 10 || seen[num])
                {
                    result.Error = "cells号码无效";
                    return result;
                }
                seen[num] = true;
                result.GridCells[i] = num.ToString();
            }

            result.Ok = true;
            return result;
        }

        /// <summary>
        /// Returns the first "key": integer match, case-insensitive, in the given text, or def when
        /// there is none or the number does not fit an int.
        /// </summary>
        static int ExtractJsonInt(string json, string key, int def)
        {
            Match m = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return def;
            }
            int v;
            if (!int.TryParse(m.Groups[1].Value, out v))
            {
                return def;
            }
            return v;
        }

        /// <summary>
        /// Blank bodies count as an error. Otherwise the test is a plain substring search for the
        /// quoted word error over the whole body, so its appearance anywhere, including inside
        /// assistant content, routes the reply to the error path.
        /// </summary>
        static string TryExtractApiError(string apiJson)
        {
            if (string.IsNullOrWhiteSpace(apiJson))
            {
                return "API返回为空";
            }
            if (apiJson.IndexOf("\"error\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }
            string msg = ExtractApiError(apiJson, null);
            if (!string.IsNullOrWhiteSpace(msg))
            {
                return msg;
            }
            return "API返回错误";
        }

        /// <summary>
        /// Tries up to the requested count (clamped to 1..3), sleeping 250 ms times the attempt
        /// number before each retry (250, then 500). Only WebExceptions judged retryable are
        /// retried, and the final attempt rethrows. Non-web exceptions pass straight to the caller.
        /// </summary>
        static string CallChatCompletion(string apiKey, string provider, string model, string userPrompt, int maxTokens, bool jsonMode, bool disableThinking, double temperature = 0.1, int maxAttempts = MaxRetryAttempts, int timeoutMs = 28000)
        {
            WebException lastEx = null;
            string apiUrl = ResolveApiUrl(provider);
            bool supportsThinkingControl = SupportsThinkingControl(provider);
            int attempts = Math.Max(1, Math.Min(3, maxAttempts));
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                if (attempt > 0)
                {
                    // Blocks the calling thread, so a UI-thread caller freezes for the delay plus
                    // each request's timeout.
                    System.Threading.Thread.Sleep(250 * attempt);
                }
                try
                {
                    return CallChatCompletionOnce(apiUrl, apiKey, model, userPrompt, maxTokens, jsonMode, disableThinking, supportsThinkingControl, temperature, timeoutMs);
                }
                catch (WebException ex)
                {
                    lastEx = ex;
                    if (attempt >= attempts - 1 || !IsRetryableWebError(ex))
                    {
                        throw;
                    }
                }
            }
            if (lastEx != null)
            {
                throw lastEx;
            }
            throw new WebException("API请求失败");
        }

        /// <summary>
        /// Retries on HTTP 429, 502 and 503, or on a timeout without a response. Other statuses
        /// such as 401 or 400 fail at once.
        /// </summary>
        static bool IsRetryableWebError(WebException ex)
        {
            HttpWebResponse resp = ex.Response as HttpWebResponse;
            if (resp != null)
            {
                int code = (int)resp.StatusCode;
                return code == 429 || code == 502 || code == 503;
            }
            return ex.Status == WebExceptionStatus.Timeout;
        }

        /// <summary>
        /// Builds the JSON body by hand. Temperature is clamped to 0..1.2 and printed invariantly
        /// (0.45 gives "0.45", 0.1 gives "0.1"), and the timeout is clamped to 1..60 s. max_tokens
        /// is omitted when not positive, and response_format is added only in JSON mode.
        /// </summary>
        static string CallChatCompletionOnce(string apiUrl, string apiKey, string model, string userPrompt, int maxTokens, bool jsonMode, bool disableThinking, bool supportsThinkingControl, double temperature = 0.1, int timeoutMs = 28000)
        {
            if (temperature < 0.0) temperature = 0.0;
            if (temperature > 1.2) temperature = 1.2;
            if (timeoutMs < 1000) timeoutMs = 1000;
            if (timeoutMs > 60000) timeoutMs = 60000;

            StringBuilder body = new StringBuilder();
            // Model and user prompt go through JsonHelper.Quote; the fixed system text is appended
            // raw and contains no quote characters.
            body.Append("{\"model\":").Append(JsonHelper.Quote(model));
            body.Append(",\"temperature\":").Append(temperature.ToString("0.##", CultureInfo.InvariantCulture));
            if (maxTokens > 0)
            {
                body.Append(",\"max_tokens\":").Append(maxTokens);
            }
            if (jsonMode)
            {
                body.Append(",\"response_format\":{\"type\":\"json_object\"}");
            }
            if (supportsThinkingControl)
            {
                // Sends "disabled" when asked. Otherwise it sends "enabled" only for reasoner
                // models, and sends no thinking field at all for other models.
                if (disableThinking)
                {
                    body.Append(",\"thinking\":{\"type\":\"disabled\"}");
                }
                else if (ShouldEnableDeepSeekThinking(model))
                {
                    body.Append(",\"thinking\":{\"type\":\"enabled\"}");
                }
            }
            body.Append(",\"messages\":[{\"role\":\"system\",\"content\":\"你是彩票走势分析助手。对第1名至第10名分别独立分析：根据已知历史数据，分析下一期该名次中奖概率最高的号码，按概率从高到低排序。");
            // JSON mode also adds a JSON-only instruction to the system text, alongside the
            // response_format field.
            if (jsonMode) body.Append("只输出合法JSON。");
            body.Append("\"},{\"role\":\"user\",\"content\":").Append(JsonHelper.Quote(userPrompt)).Append("}]}");

            byte[] data = Encoding.UTF8.GetBytes(body.ToString());

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(apiUrl);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Accept = "application/json";
            // Timeout bounds getting the request stream and the response; ReadWriteTimeout bounds
            // each stream read and write.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // The key is trimmed, so copied keys with surrounding spaces still authenticate.
            req.Headers["Authorization"] = "Bearer " + apiKey.Trim();
            req.ContentLength = data.Length;
            using (Stream rs = req.GetRequestStream())
            {
                rs.Write(data, 0, data.Length);
            }

            // GetResponse throws WebException for non-success statuses, so only successful bodies
            // are returned here.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Lowercases the whole body and looks for authentication wording or a quoted "401" code.
        /// It is a text match, so it also fires when these words appear in normal content.
        /// </summary>
        static bool IsAuthError(string apiJson)
        {
            if (string.IsNullOrEmpty(apiJson))
            {
                return false;
            }
            string low = apiJson.ToLowerInvariant();
            return low.IndexOf("authentication", StringComparison.Ordinal) >= 0
                || low.IndexOf("invalid api key", StringComparison.Ordinal) >= 0
                || low.IndexOf("invalid_api_key", StringComparison.Ordinal) >= 0
                || low.IndexOf("\"code\":\"401\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Reads the first "message" string, then "error", through JsonHelper.GetString. When both
        /// are empty it returns fallback, which may be null.
        /// </summary>
        static string ExtractApiError(string apiJson, string fallback)
        {
            string msg = JsonHelper.GetString(apiJson, "message", "");
            if (msg.Length == 0)
            {
                msg = JsonHelper.GetString(apiJson, "error", "");
            }
            if (msg.Length == 0)
            {
                return fallback;
            }
            return msg;
        }

        /// <summary>
        /// 429 gets a fixed throttling message. Other HTTP errors read the body, prefer its message
        /// field and truncate to 160 characters. If reading fails, the exception's own message is
        /// kept.
        /// </summary>
        static string ExtractWebError(WebException ex)
        {
            string detail = ex.Message;
            HttpWebResponse resp = ex.Response as HttpWebResponse;
            if (resp != null)
            {
                int code = (int)resp.StatusCode;
                if (code == 429)
                {
                    return "请求过于频繁(429)，请稍后重试";
                }
                try
                {
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        detail = sr.ReadToEnd();
                        string extracted = ExtractApiError(detail, detail);
                        if (extracted.Length > 160)
                        {
                            extracted = extracted.Substring(0, 160);
                        }
                        if (code == 429 && extracted.IndexOf("429", StringComparison.Ordinal) < 0)
                        {
                            return "请求过于频繁(429): " + extracted;
                        }
                        return extracted;
                    }
                }
                catch
                {
                }
            }
            return detail;
        }

        /// <summary>
        /// When neither field holds text, the raw body is returned, so later parsing searches the
        /// whole API JSON for the reply.
        /// </summary>
        static string ExtractAssistantContent(string apiJson)
        {
            // 优先 content，再回退 reasoner 的 reasoning_content
            string content = ExtractMessageField(apiJson, "content");
            if (!string.IsNullOrWhiteSpace(content))
            {
                return content;
            }
            content = ExtractMessageField(apiJson, "reasoning_content");
            if (!string.IsNullOrWhiteSpace(content))
            {
                return content;
            }
            return apiJson ?? "";
        }

        /// <summary>
        /// First looks for the field after a "message" object opens, taking the nearest match
        /// lazily. Failing that, it takes the field anywhere in the body. The capture keeps escape
        /// sequences, which UnescapeJsonString then decodes.
        /// </summary>
        static string ExtractMessageField(string apiJson, string fieldName)
        {
            Match msgContent = Regex.Match(
                apiJson ?? "",
                "\"message\"\\s*:\\s*\\{[\\s\\S]*?\"" + Regex.Escape(fieldName) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"",
                RegexOptions.IgnoreCase);
            if (msgContent.Success)
            {
                return UnescapeJsonString(msgContent.Groups[1].Value);
            }
            Match cnt = Regex.Match(
                apiJson ?? "",
                "\"" + Regex.Escape(fieldName) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"",
                RegexOptions.IgnoreCase);
            if (cnt.Success)
            {
                return UnescapeJsonString(cnt.Groups[1].Value);
            }
            return "";
        }

        static string UnescapeJsonString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s ?? "";
            }
            return s.Replace("\\\\", "\u0001")
                    .Replace("\\\"", "\"")
                    .Replace("\\n", Environment.NewLine)
                    .Replace("\\r", "")
                    .Replace("\\t", "\t")
                    .Replace("\u0001", "\\");
        }
        /// <summary>本地评选 8 方案；若配置密钥则由 AI 输出各位置最终 8 码。</summary>
        public static SmartAiDynamicRankResult RankDynamicSchemes(
            string apiKey,
            string provider,
            string model,
            List<DrawRecord> records,
            int[] beforeArr,
            int[] afterArr,
            int evalPeriods,
            int runPeriods,
            string lotteryCode,
            bool continueOnMiss,
            bool continueOnHit,
            int[] appliedSchemeOrder,
            DynamicAiPositionContext[] positionContexts,
            bool arenaSynthesisMode)
        {
            // Always returns Ok. Local hit scores and the scheme order are filled before any AI
            // step, so every fallback path already carries usable local data. AI output only adds
            // per-position eight-digit codes; it never changes the scheme order.
            SmartAiDynamicRankResult result = new SmartAiDynamicRankResult();
            int[] hits = new int[8];
            StatsAnalysis.FillDynamicSchemeHitCountsAllPositions(
                records, beforeArr, afterArr, evalPeriods, lotteryCode, hits);
            result.HitCounts = hits;
            // LocalHitCounts is a separate copy, so later changes to HitCounts, which shares the
            // hits array, do not alter the local snapshot.
            result.LocalHitCounts = new int[8];
            for (int i = 0; i < 8; i++)
            {
                result.LocalHitCounts[i] = hits[i];
            }

            // A valid applied order is copied and used as is; otherwise a fresh local ranking over
            // all positions is computed.
            int[] localOrder = StatsAnalysis.IsValidDynamicSchemeOrder(appliedSchemeOrder)
                ? CloneSchemeOrder(appliedSchemeOrder)
                : StatsAnalysis.RankDynamicSchemesAllPositions(
                    records, beforeArr, afterArr, evalPeriods, lotteryCode, null, continueOnMiss, continueOnHit);
            result.SchemeOrder = CloneSchemeOrder(localOrder);
            result.LocalSchemeOrder = CloneSchemeOrder(localOrder);

            // Without a key the method stops here with local results only; Ok stays true so
            // callers treat it as success.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                result.Ok = true;
                result.UsedAi = false;
                result.Summary = "本地评选";
                return result;
            }
            if (records == null || records.Count == 0)
            {
                result.Ok = true;
                result.UsedAi = false;
                result.Error = "暂无开奖数据，已用本地回测";
                result.Summary = "本地评选";
                return result;
            }

            string prov = NormalizeProvider(provider);
            string m = NormalizeModel(model, prov);
            bool disableThinking = prov != ProviderDeepSeek || ShouldDisableDeepSeekThinking(m);
            if (prov == ProviderDoubao && m.Length == 0)
            {
                result.Ok = true;
                result.UsedAi = false;
                result.Error = "未填写豆包接入点，已用本地回测";
                result.Summary = "本地评选";
                return result;
            }

            try
            {
                string prompt = arenaSynthesisMode
                    ? BuildArenaSynthesisPrompt(records, beforeArr, afterArr, evalPeriods, hits, lotteryCode,
                        continueOnMiss, continueOnHit, localOrder, positionContexts)
                    : BuildDynamicSchemeRankPrompt(records, beforeArr, afterArr, evalPeriods, runPeriods, hits, lotteryCode,
                        continueOnMiss, continueOnHit, localOrder, positionContexts);
                // Arena synthesis gets 2048 tokens, and plain adjustment gets 1536.
                string resp = CallChatCompletion(apiKey, prov, m, prompt,
                    arenaSynthesisMode ? 2048 : 1536, true, disableThinking);
                if (IsAuthError(resp))
                {
                    result.Ok = true;
                    result.UsedAi = false;
                    result.Error = ExtractApiError(resp, "密钥无效，已用本地回测");
                    result.Summary = "本地评选";
                    return result;
                }

                string apiErr = TryExtractApiError(resp);
                if (apiErr != null)
                {
                    result.Ok = true;
                    result.UsedAi = false;
                    result.Error = apiErr + "，已用本地回测";
                    result.Summary = "本地评选";
                    return result;
                }

                // The order passed for parsing is a copy of the local order, so parsing cannot
                // mutate the array stored in result.
                int[] mappedOrder = CloneSchemeOrder(localOrder);
                return ParseDynamicSchemeRankResponse(resp, result, hits, mappedOrder);
            }
            catch (Exception ex)
            {
                result.Ok = true;
                result.UsedAi = false;
                result.Error = ex.Message + "，已用本地回测";
                result.Summary = "本地评选";
                return result;
            }
        }

        /// <summary>
        /// Prompt sections: header, fixed rules, applied tier mapping (up to three tiers), the
        /// eight-scheme pool with scores, each position's current local codes, the last up to eight
        /// draws, then JSON instructions. records must be non-empty and hits must have at least
        /// eight entries; the caller checks records.
        /// </summary>
        static string BuildDynamicSchemeRankPrompt(
            List<DrawRecord> records,
            int[] beforeArr,
            int[] afterArr,
            int evalPeriods,
            int runPeriods,
            int[] hits,
            string lotteryCode,
            bool continueOnMiss,
            bool continueOnHit,
            int[] appliedSchemeOrder,
            DynamicAiPositionContext[] positionContexts)
        {
            StringBuilder sb = new StringBuilder();
            string latest = records.Count > 0 ? (records[0].DrawNumber ?? "") : "";
            int dynScoreMax = StatsAnalysis.GetDynamicWeightedScoreMax(evalPeriods, lotteryCode);
            sb.AppendLine("彩种:" + lotteryCode + " 最新期号:" + latest);
            sb.AppendLine("任务:本地已选定方案映射(固定)。请根据走势对各位置「当前档位」8码做智能微调，输出最终下注8码。");
            sb.AppendLine("原则:以本地8码为基准，可替换1-3个边缘号；须含中心开奖号；保持8位；禁止照搬基准。");
            sb.AppendLine("当前递进规则(固定): 不中后递进=" + (continueOnMiss ? "开" : "关") +
                " 中后回归初始=" + (continueOnHit ? "开" : "关"));
            sb.AppendLine();

            sb.AppendLine("已执行映射(勿修改):");
            string[] tierNames = { "初始", "未中1", "未中2" };
            if (appliedSchemeOrder != null)
            {
                // At most three mapped tiers are listed, matching the three tier names and the
                // three-element scheme orders.
                for (int i = 0; i < 3 && i < appliedSchemeOrder.Length; i++)
                {
                    int sch = appliedSchemeOrder[i];
                    sb.Append("- ").Append(tierNames[i]).Append("←")
                        .Append(StatsAnalysis.FormatDynamicSchemeWindowWithCategory(sch, beforeArr, afterArr))
                        .AppendLine();
                }
            }

            sb.AppendLine();
            sb.AppendLine("八方案池参考(加权满分" + dynScoreMax + "):");
            for (int i = 0; i < 8; i++)
            {
                sb.Append("- 方案")
                    .Append(i)
                    .Append(": ")
                    .Append(StatsAnalysis.FormatDynamicSchemeWindowWithCategory(i, beforeArr, afterArr));
                sb.Append(" 分")
                    .Append(hits[i])
                    .AppendLine();
            }

            sb.AppendLine();
            sb.AppendLine("各位置现状(当前档位本地8码基准，请微调):");
            if (positionContexts != null)
            {
                foreach (DynamicAiPositionContext ctx in positionContexts)
                {
                    // Null contexts and non-positive positions are skipped rather than failing the
                    // prompt.
                    if (ctx == null || ctx.Position < 1)
                    {
                        continue;
                    }
                    sb.Append("- 第").Append(ctx.Position).Append("名 中心").Append(ctx.CenterBall);
                    sb.Append(" 档位").Append(string.IsNullOrEmpty(ctx.TierName) ? "初始" : ctx.TierName);
                    sb.Append(" ").Append(ctx.WindowLabel ?? "");
                    sb.Append(" 本地8码:").Append(ctx.LocalCodes ?? "");
                    sb.AppendLine();
                }
            }

            sb.AppendLine();
            sb.AppendLine("近" + Math.Min(8, records.Count) + "期开奖(新→旧,10位空格分隔):");
            int show = Math.Min(8, records.Count);
            for (int i = 0; i < show; i++)
            {
                DrawRecord rec = records[i];
                sb.Append(rec.DrawNumber ?? "").Append(':');
                if (rec.Numbers != null)
                {
                    for (int j = 0; j < rec.Numbers.Count; j++)
                    {
                        if (j > 0) sb.Append(' ');
                        sb.Append(rec.Numbers[j]);
                    }
                }
                sb.AppendLine();
            }

            sb.AppendLine();
            sb.AppendLine("只返回JSON:");
            sb.AppendLine("{\"reason\":\"一句话\",\"feedback\":\"走势分析(100字内)\",\"predictions\":[{\"pos\":1-10,\"codes\":\"8位数字\"}]}");
            sb.AppendLine("要求: predictions 必填10个位置；codes为各位置当前档位最终8码(0表10)；须覆盖全部位置。");
            return sb.ToString();
        }

        /// <summary>
        /// Arena variant: for each position it lists up to three top schemes, and only those with a
        /// name and exactly eight code characters. It shows the last up to ten draws and asks for a
        /// "pick" field as well.
        /// </summary>
        static string BuildArenaSynthesisPrompt(
            List<DrawRecord> records,
            int[] beforeArr,
            int[] afterArr,
            int evalPeriods,
            int[] hits,
            string lotteryCode,
            bool continueOnMiss,
            bool continueOnHit,
            int[] appliedSchemeOrder,
            DynamicAiPositionContext[] positionContexts)
        {
            StringBuilder sb = new StringBuilder();
            string latest = records.Count > 0 ? (records[0].DrawNumber ?? "") : "";
            int dynScoreMax = StatsAnalysis.GetDynamicWeightedScoreMax(evalPeriods, lotteryCode);
            sb.AppendLine("彩种:" + lotteryCode + " 最新期号:" + latest);
            sb.AppendLine("任务:方案竞技场已对全软件9种页签思路完成统一回测。请综合各位置Top3候选8码与走势，输出最终下注8码。");
            sb.AppendLine("原则:可完全采纳某一Top方案，或融合2-3个方案的号码；须含中心开奖号；每位置8位；禁止固定模板。");
            sb.AppendLine("映射固定(勿改): 递进=" + (continueOnMiss ? "开" : "关") + " 回归=" + (continueOnHit ? "开" : "关"));
            sb.AppendLine();
            sb.AppendLine("动态捕捉八方案池(参考,满分" + dynScoreMax + "):");
            for (int i = 0; i < 8; i++)
            {
                sb.Append("- ").Append(StatsAnalysis.FormatDynamicSchemeWindowWithCategory(i, beforeArr, afterArr));
                sb.Append(" 分").Append(hits[i]).AppendLine();
            }
            sb.AppendLine();
            sb.AppendLine("各位置竞技场Top3(按该位置近" + evalPeriods + "期加权回测):");
            if (positionContexts != null)
            {
                foreach (DynamicAiPositionContext ctx in positionContexts)
                {
                    if (ctx == null || ctx.Position < 1)
                    {
                        continue;
                    }
                    sb.Append("- 第").Append(ctx.Position).Append("名 中心").Append(ctx.CenterBall);
                    sb.Append(" 档位").Append(string.IsNullOrEmpty(ctx.TierName) ? "初始" : ctx.TierName);
                    if (!string.IsNullOrEmpty(ctx.PerPositionBestName))
                    {
                        sb.Append(" 本位置最佳:").Append(ctx.PerPositionBestName);
                    }
                    sb.AppendLine();
                    for (int r = 0; r < 3; r++)
                    {
                        string sn = ctx.TopSchemeNames != null && r < ctx.TopSchemeNames.Length ? ctx.TopSchemeNames[r] : "";
                        string sc = ctx.TopSchemeCodes != null && r < ctx.TopSchemeCodes.Length ? ctx.TopSchemeCodes[r] : "";
                        int ss = ctx.TopSchemeScores != null && r < ctx.TopSchemeScores.Length ? ctx.TopSchemeScores[r] : 0;
                        // Entries whose codes are not eight characters are omitted, so the AI only
                        // sees candidates in the same shape it must return.
                        if (!string.IsNullOrEmpty(sn) && sc.Length == 8)
                        {
                            sb.Append("    Top").Append(r + 1).Append(" ").Append(sn)
                                .Append("(分").Append(ss).Append(") 8码:").Append(sc).AppendLine();
                        }
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("近" + Math.Min(10, records.Count) + "期开奖(新→旧):");
            int show = Math.Min(10, records.Count);
            for (int i = 0; i < show; i++)
            {
                DrawRecord rec = records[i];
                sb.Append(rec.DrawNumber ?? "").Append(':');
                if (rec.Numbers != null)
                {
                    for (int j = 0; j < rec.Numbers.Count; j++)
                    {
                        if (j > 0) sb.Append(' ');
                        sb.Append(rec.Numbers[j]);
                    }
                }
                sb.AppendLine();
            }

            sb.AppendLine();
            sb.AppendLine("只返回JSON:");
            sb.AppendLine("{\"reason\":\"综合理由\",\"feedback\":\"走势分析(120字内)\",\"predictions\":[{\"pos\":1-10,\"codes\":\"8位数字\",\"pick\":\"采用的Top方案名或融合\"}]}");
            sb.AppendLine("要求: predictions 必填10个位置；codes为综合后最终8码(0表10)。");
            return sb.ToString();
        }

        /// <summary>
        /// Resets the orders and hit counts to local values, takes Summary and Feedback from
        /// "reason" and "feedback", then fills PositionCodes from predictions. It always returns
        /// Ok; UsedAi is true only when at least one position got eight digits.
        /// </summary>
        static SmartAiDynamicRankResult ParseDynamicSchemeRankResponse(
            string apiJson,
            SmartAiDynamicRankResult result,
            int[] localHits,
            int[] localOrder)
        {
            result.SchemeOrder = CloneSchemeOrder(localOrder);
            result.LocalSchemeOrder = CloneSchemeOrder(localOrder);
            result.HitCounts = localHits;

            string content = ExtractAssistantContent(apiJson);
            if (string.IsNullOrWhiteSpace(content))
            {
                result.Ok = true;
                result.UsedAi = false;
                result.Error = "AI返回为空";
                result.Summary = "推算未完成";
                return result;
            }

            int braceStart = content.IndexOf('{');
            if (braceStart >= 0)
            {
                int braceEnd = JsonHelper.FindMatchingBrace(content, braceStart);
                if (braceEnd > braceStart)
                {
                    content = content.Substring(braceStart, braceEnd - braceStart + 1);
                }
            }

            Match reasonM = Regex.Match(content, "\"reason\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
            if (reasonM.Success)
            {
                result.Summary = UnescapeJsonString(reasonM.Groups[1].Value);
            }
            Match fbM = Regex.Match(content, "\"feedback\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
            if (fbM.Success)
            {
                result.Feedback = UnescapeJsonString(fbM.Groups[1].Value);
            }
            else if (!string.IsNullOrWhiteSpace(result.Summary))
            {
                result.Feedback = result.Summary;
            }

            // AI 智能推算：解析各位置最终 8 码
            Match predsM = Regex.Match(content, "\"predictions\"\\s*:\\s*\\[", RegexOptions.IgnoreCase);
            if (predsM.Success)
            {
                int arrOpen = predsM.Index + predsM.Length - 1;
                int arrClose = JsonHelper.FindMatchingBracket(content, arrOpen);
                if (arrClose > arrOpen)
                {
                    string arr = content.Substring(arrOpen, arrClose - arrOpen + 1);
                    MatchCollection itemM = Regex.Matches(
                        arr,
                        "\\{\\s*\"pos\"\\s*:\\s*(\\d+)\\s*,\\s*\"codes\"\\s*:\\s*\"([0-9]+)\"[^{}]*\\}",
                        RegexOptions.IgnoreCase);
                    foreach (Match im in itemM)
                    {
                        int pos;
                        if (!int.TryParse(im.Groups[1].Value, out pos) || pos < 1 || pos > 10)
                        {
                            continue;
                        }
                        string codes = im.Groups[2].Value ?? "";
                        // Only exactly eight digits are accepted. For example, "12345678" is kept
                        // and "1234567" is skipped.
                        if (codes.Length != 8)
                        {
                            continue;
                        }
                        // Indexer assignment: a later entry for the same position overwrites an
                        // earlier one.
                        result.PositionCodes[pos] = codes;
                    }
                }
            }

            int aiPositions = 0;
            for (int p = 1; p <= 10; p++)
            {
                if (result.PositionCodes.ContainsKey(p))
                {
                    aiPositions++;
                }
            }

            result.Ok = true;
            result.UsedAi = aiPositions > 0;
            if (!result.UsedAi)
            {
                result.Error = "AI未返回有效8码";
                result.Summary = "推算未完成";
            }
            else
            {
                // On success the AI's reason text in Summary is replaced by a fixed label; it
                // survives only in Feedback when no feedback was given.
                result.Summary = "AI推算8码";
            }
            return result;
        }

        /// <summary>
        /// Copies a three-element order. Null or any other length returns the StatsAnalysis default
        /// order, so results always hold three entries.
        /// </summary>
        static int[] CloneSchemeOrder(int[] order)
        {
            if (order == null || order.Length != 3)
            {
                return StatsAnalysis.CreateDefaultDynamicSchemeOrder();
            }
            return new int[] { order[0], order[1], order[2] };
        }
    }
}
