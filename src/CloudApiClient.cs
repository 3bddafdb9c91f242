/*
 * Wraps the cloud HTTP API. Every call joins a normalised API base with a path, sends a hand-built
 * JSON body and reads the reply back as a raw string. Success is judged by finding "ok":true in
 * the reply text, and error text is taken from the reply's detail field when it has one. Login
 * fills the shared AuthSession with the username, token, expiry and machine id. Later requests
 * copy that token into their headers through ApplyAuth, so authenticated calls need a successful
 * login first. The instance methods return a bool and an error string, and catch exceptions raised
 * by the request.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LotteryMonitor
{
    /// <summary>统一云 API 客户端。</summary>
    internal sealed class CloudApiClient
    {
        /// <summary>
        /// Holds the normalised base ending in /api, or an empty string when no server is
        /// configured; Login and Register check for that empty value before sending anything.
        /// </summary>
        private readonly string _apiBase;
        private readonly AuthSession _session;

        public CloudApiClient(string apiBase, AuthSession session)
        {
            _apiBase = NormalizeApiBase(apiBase);
            // A null session is replaced with a new, empty one, so ApplyAuth and Login always have
            // an object to read from and write to.
            _session = session ?? new AuthSession();
        }

        /// <summary>
        /// Reduces any server URL to a base that ends in /api, and returns an empty string for
        /// blank input. Examples: "host/api/usage/" loses the trailing slash and the /api/usage
        /// suffix and then gains /api, giving "host/api". "host/api/x/y" is cut just after the
        /// first /api, giving "host/api". "host" becomes "host/api".
        /// </summary>
        public static string NormalizeApiBase(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            var u = url.Trim().TrimEnd('/');
            if (u.EndsWith("/api/usage", StringComparison.OrdinalIgnoreCase))
                u = u.Substring(0, u.Length - "/api/usage".Length);
            if (u.EndsWith("/api", StringComparison.OrdinalIgnoreCase)) return u;
            var idx = u.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) return u.Substring(0, idx + 4);
            return u + "/api";
        }

        public static string ResolveApiBase(AppSettings settings, string rootDir)
        {
            if (settings == null) return "";
            // Runs before the fields are read, so the website and usage-server URLs are filled in
            // before the choice is made. The website URL takes priority over the usage-server URL.
            SiteConfigHelper.EnsureSiteUrls(settings);
            if (!string.IsNullOrWhiteSpace(settings.WebsiteBaseUrl))
                return NormalizeApiBase(settings.WebsiteBaseUrl.TrimEnd('/') + "/api");
            if (!string.IsNullOrWhiteSpace(settings.UsageServerUrl))
                return NormalizeApiBase(settings.UsageServerUrl);
            return "";
        }

        public bool Login(string username, string password, string machineId, string machineName, out string error)
        {
            error = "";
            if (string.IsNullOrEmpty(_apiBase))
            {
                error = "未配置服务器地址";
                return false;
            }

            // The body is assembled by hand, with each value escaped through JsonHelper.Quote;
            // null arguments are sent as empty strings.
            var body = new StringBuilder();
            body.Append('{');
            body.Append("\"username\":").Append(JsonHelper.Quote(username ?? "")).Append(',');
            body.Append("\"password\":").Append(JsonHelper.Quote(password ?? "")).Append(',');
            body.Append("\"machine_id\":").Append(JsonHelper.Quote(machineId ?? "")).Append(',');
            body.Append("\"machine_name\":").Append(JsonHelper.Quote(machineName ?? ""));
            body.Append('}');

            try
            {
                // Login is sent without auth headers and waits up to 10 seconds.
                var json = PostJson("/auth/login", body.ToString(), false, "POST", 10000);
                // Success means the raw reply contains "ok":true with no space after the colon; an
                // empty reply also counts as failure.
                if (string.IsNullOrEmpty(json) || json.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    error = ParseError(json) ?? "登录失败";
                    return false;
                }

                // The shared session is filled in place, so every client built on this session
                // afterwards sends this token. The typed username is kept if the reply does not
                // carry one.
                _session.Username = JsonHelper.GetString(json, "username", "");
                if (string.IsNullOrEmpty(_session.Username))
                    _session.Username = username;
                _session.Token = JsonHelper.GetString(json, "token", "");
                _session.Expires = JsonHelper.GetString(json, "expires", "");
                _session.MachineId = machineId;
                _session.SyncEnabled = true;

                if (string.IsNullOrEmpty(_session.Token))
                {
                    error = "服务器未返回 token";
                    return false;
                }

                // Even a reply containing ok is rejected if its text mentions a machine mismatch
                // or a binding to another machine, or if it contains both "403" and "detail".
                if (json.IndexOf("machine mismatch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    json.IndexOf("bound to another", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    error = ParseError(json) ?? "账号已绑定其他电脑";
                    return false;
                }
                if (json.IndexOf("403", StringComparison.Ordinal) >= 0 &&
                    json.IndexOf("detail", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    error = ParseError(json) ?? "设备绑定失败";
                    return false;
                }
                return true;
            }
            catch (WebException ex)
            {
                error = ex.Message;
                // For a WebException, the reply body is read, if there is one, so that its detail
                // message replaces the generic exception text. Any error while reading it is
                // ignored.
                try
                {
                    var resp = ex.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        using (var sr = new StreamReader(resp.GetResponseStream()))
                        {
                            var responseBody = sr.ReadToEnd();
                            error = ParseError(responseBody) ?? error;
                        }
                    }
                }
                catch { }
                return false;
            }
            catch (Exception ex)
            {
                // An InvalidOperationException raised by PostJson lands here, so its message is
                // already the server's detail text or the raw reply body.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Uses the same request and error handling as Login, but without the machine fields and
        /// without touching the session.
        /// </summary>
        public bool Register(string username, string password, out string error)
        {
            error = "";
            if (string.IsNullOrEmpty(_apiBase))
            {
                error = "未配置服务器地址";
                return false;
            }

            var body = new StringBuilder();
            body.Append('{');
            body.Append("\"username\":").Append(JsonHelper.Quote(username ?? "")).Append(',');
            body.Append("\"password\":").Append(JsonHelper.Quote(password ?? ""));
            body.Append('}');

            try
            {
                var json = PostJson("/auth/register", body.ToString(), false, "POST", 10000);
                if (string.IsNullOrEmpty(json) || json.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    error = ParseError(json) ?? "注册失败";
                    return false;
                }
                return true;
            }
            catch (WebException ex)
            {
                error = ex.Message;
                try
                {
                    var resp = ex.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        using (var sr = new StreamReader(resp.GetResponseStream()))
                        {
                            var responseBody = sr.ReadToEnd();
                            error = ParseError(responseBody) ?? error;
                        }
                    }
                }
                catch { }
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks the stored token against /auth/me. Any exception, including an HTTP error status
        /// surfacing from Get, is reported as a failed check carrying the exception message.
        /// </summary>
        public bool Ping(out string error)
        {
            error = "";
            try
            {
                var json = Get("/auth/me");
                if (json.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                error = ParseError(json) ?? "会话无效";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public bool TryFetchAiBalance(out AiBalanceInfo info, out string error)
        {
            info = default(AiBalanceInfo);
            error = "";
            try
            {
                var json = Get("/sync/ai-balance");
                if (json.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    error = ParseError(json) ?? "获取算力余额失败";
                    return false;
                }
                // The balance is read as a number string and parsed with the invariant culture, so
                // "12.5" gives 12.5 on any locale. A missing or unparsable value stays 0.
                var balStr = JsonHelper.GetNumberString(json, "ai_power_balance", "");
                double bal = 0;
                if (!string.IsNullOrWhiteSpace(balStr)) double.TryParse(balStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out bal);
                info = new AiBalanceInfo
                {
                    Balance = bal,
                    EnabledPct = JsonHelper.GetNumberString(json, "ai_enabled_pct", ""),
                    ManualOverride = JsonHelper.GetBool(json, "manual_override", false),
                    SyncedWithClient = JsonHelper.GetBool(json, "synced_with_client", false),
                    UpdatedAt = JsonHelper.GetString(json, "updated_at", "")
                };
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public bool UploadSettings(string settingsJson, out string error)
        {
            error = "";
            var body = new StringBuilder();
            body.Append('{');
            body.Append("\"settings_json\":").Append(JsonHelper.Quote(settingsJson ?? "{}")).Append(',');
            // Local time in the round-trip "o" format, which includes the UTC offset.
            body.Append("\"client_updated_at\":").Append(JsonHelper.Quote(DateTime.Now.ToString("o")));
            body.Append('}');
            try
            {
                // The reply body is ignored; only an exception marks failure. This is an
                // authenticated PUT with a 30-second timeout.
                PostJson("/sync/settings", body.ToString(), true, "PUT", 30000);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public bool UploadDraws(string lotteryCode, string jsonBody, out string error)
        {
            // Draws, bet records and decisions all go through UploadBatch and differ only in the
            // endpoint path.
            return UploadBatch("/sync/draws", lotteryCode, jsonBody, out error);
        }

        public bool UploadBetRecords(string lotteryCode, string jsonBody, out string error)
        {
            return UploadBatch("/sync/bet-records", lotteryCode, jsonBody, out error);
        }

        public bool UploadDecisions(string lotteryCode, string jsonBody, out string error)
        {
            return UploadBatch("/sync/decisions", lotteryCode, jsonBody, out error);
        }

        public bool UploadRuntime(string lotteryCode, string snapshotJson, out string error)
        {
            error = "";
            var body = new StringBuilder();
            body.Append('{');
            body.Append("\"lottery_code\":").Append(JsonHelper.Quote(lotteryCode ?? "")).Append(',');
            body.Append("\"snapshot_json\":").Append(JsonHelper.Quote(snapshotJson ?? "{}"));
            body.Append('}');
            try
            {
                PostJson("/sync/runtime", body.ToString(), true, "PUT", 30000);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private bool UploadBatch(string path, string lotteryCode, string recordsJsonArray, out string error)
        {
            error = "";
            var body = new StringBuilder();
            body.Append('{');
            body.Append("\"lottery_code\":").Append(JsonHelper.Quote(lotteryCode ?? "")).Append(',');
            // The records text is inserted verbatim, so it must already be a JSON array; null or
            // empty input sends [].
            body.Append("\"records\":").Append(string.IsNullOrEmpty(recordsJsonArray) ? "[]" : recordsJsonArray);
            body.Append('}');
            try
            {
                PostJson(path, body.ToString(), true, "POST", 30000);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A GET with auth headers and a 15-second timeout. HTTP error statuses reach the caller as
        /// a WebException.
        /// </summary>
        private string Get(string path)
        {
            var req = (HttpWebRequest)WebRequest.Create(_apiBase.TrimEnd('/') + path);
            req.Method = "GET";
            req.Timeout = 15000;
            ApplyAuth(req);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream()))
            {
                return sr.ReadToEnd();
            }
        }

        private string PostJson(string path, string json, bool auth = true, string method = "POST", int timeoutMs = 30000)
        {
            var req = (HttpWebRequest)WebRequest.Create(_apiBase.TrimEnd('/') + path);
            req.Method = method;
            // Timeouts below one second are raised to 1000 ms.
            req.Timeout = Math.Max(1000, timeoutMs);
            req.ContentType = "application/json;charset=UTF-8";
            if (auth) ApplyAuth(req);
            // ContentLength is the UTF-8 byte count, not the character count, so text with Chinese
            // characters (three bytes each) is sized correctly.
            var data = Encoding.UTF8.GetBytes(json ?? "{}");
            req.ContentLength = data.Length;
            using (var reqStream = req.GetRequestStream())
                reqStream.Write(data, 0, data.Length);
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        var body = sr.ReadToEnd();
                        if (!string.IsNullOrEmpty(body))
                            throw new InvalidOperationException(ParseError(body) ?? body);
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Sends the token twice, once as a Bearer Authorization header and once as X-Auth-Token,
        /// and adds X-Machine-Id when a machine id is known. Without a token, no headers are added.
        /// </summary>
        private void ApplyAuth(HttpWebRequest req)
        {
            if (_session != null && !string.IsNullOrEmpty(_session.Token))
            {
                req.Headers["Authorization"] = "Bearer " + _session.Token;
                if (!string.IsNullOrEmpty(_session.MachineId))
                    req.Headers["X-Machine-Id"] = _session.MachineId;
                req.Headers["X-Auth-Token"] = _session.Token;
            }
        }

        /// <summary>
        /// Returns the detail string, or null when it is missing or empty, so callers can fall back
        /// to their own message with ??.
        /// </summary>
        private static string ParseError(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var detail = JsonHelper.GetString(json, "detail", "");
            if (!string.IsNullOrEmpty(detail)) return detail;
            return null;
        }
    }
}
