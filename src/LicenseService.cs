/*
 * Decides whether this client may run by asking a license server over HTTP POST and keeping the
 * last answer in a JSON file under the root directory. Resolve is the entry point. It tries Check
 * online, stores the result with SaveCache, and otherwise falls back to LoadCached, denying when
 * nothing usable is cached. Activate sends an activation code and returns the parsed server
 * answer. Server replies and cache files are both read key by key through JsonHelper into
 * LicenseStatus objects, and Deny builds the shared denied shape.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace LotteryMonitor
{
    internal static class LicenseService
    {
        /// <summary>
        /// Gathers the values SaveCache serializes by hand; LoadCached reads the JSON directly
        /// rather than through this type.
        /// </summary>
        private sealed class LicenseCacheEntry
        {
            public string ClientId = "";
            public bool Required;
            public bool Allowed;
            public bool Activated;
            /// <summary>
            /// UTC timestamps kept as "yyyy-MM-dd HH:mm:ss" text, the format ParseUtcTime tries
            /// first.
            /// </summary>
            public string ExpiresAtUtc = "";
            public string Reason = "";
            public string SavedAtUtc = "";
        }

        /// <summary>
        /// Online checking is attempted only when tryOnline is true and a base URL is given, and a
        /// successful answer overwrites the cache. Otherwise the cached status decides alone.
        /// Example: tryOnline false and a cache allowing the client with expiry 3.5 days ahead
        /// returns that status with DaysLeft 3.
        /// </summary>
        public static LicenseStatus Resolve(string rootDir, string usageBaseUrl, string clientId, bool tryOnline = true)
        {
            // Null and whitespace ids become empty, so they are denied before any network or file
            // access.
            clientId = (clientId ?? "").Trim();
            if (string.IsNullOrEmpty(clientId))
                return Deny("客户端标识无效");

            if (tryOnline && !string.IsNullOrEmpty(usageBaseUrl))
            {
                try
                {
                    LicenseStatus online = Check(usageBaseUrl, clientId);
                    SaveCache(rootDir, clientId, online);
                    return online;
                }
                catch
                {
                    // If the online check or the cache write throws, a cached status for this
                    // client is tried before the offline path below.
                    LicenseStatus cached = LoadCached(rootDir, clientId);
                    if (cached != null)
                        return cached;
                }
            }

            // Every path ends in either a cached status or a denial with the activation-required
            // reason.
            LicenseStatus offline = LoadCached(rootDir, clientId);
            if (offline != null)
                return offline;
            return Deny("需要后台激活后才能使用");
        }

        /// <summary>
        /// Returns true only when LoadCached yields an allowed status, so expired, denied,
        /// mismatched or missing entries all count as not allowed. No network is used.
        /// </summary>
        public static bool IsAllowedOffline(string rootDir, string clientId)
        {
            LicenseStatus cached = LoadCached(rootDir, clientId);
            return cached != null && cached.Allowed;
        }

        /// <summary>
        /// When the URL normalizes to empty, the client id is empty, or the reply body is empty, it
        /// returns a not-required, allowed status, so licensing is effectively off in those cases.
        /// </summary>
        public static LicenseStatus Check(string usageBaseUrl, string clientId)
        {
            LicenseStatus off = new LicenseStatus
            {
                Required = false,
                Allowed = true,
                Activated = true
            };

            string baseUrl = MonitorConfigResolver.NormalizeUsageBaseUrl(usageBaseUrl);
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(clientId))
                return off;

            try
            {
                string json = PostJson(baseUrl.TrimEnd('/') + "/license/check", BuildClientPayload(clientId));
                if (string.IsNullOrEmpty(json))
                    return off;

                return ParseStatus(json);
            }
            catch
            {
                LicenseStatus cached = LoadCached("", clientId);
                if (cached != null)
                    return cached;
                return Deny("无法连接授权服务器");
            }
        }

        /// <summary>
        /// Every failure path returns a required, not-allowed status with its own reason text.
        /// Unlike Resolve, it does not write the cache.
        /// </summary>
        public static LicenseStatus Activate(string usageBaseUrl, string clientId, string code)
        {
            string baseUrl = MonitorConfigResolver.NormalizeUsageBaseUrl(usageBaseUrl);
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(clientId))
                return new LicenseStatus { Required = true, Allowed = false, Reason = "无法连接授权服务器" };

            try
            {
                string json = PostJson(baseUrl.TrimEnd('/') + "/license/activate", BuildActivatePayload(clientId, code));
                if (string.IsNullOrEmpty(json))
                    return new LicenseStatus { Required = true, Allowed = false, Reason = "激活失败，请检查网络" };

                LicenseStatus status = ParseStatus(json);
                status.Message = JsonHelper.GetString(json, "message", "");
                return status;
            }
            catch
            {
                return new LicenseStatus { Required = true, Allowed = false, Reason = "激活失败，激活码无效或已过期" };
            }
        }

        /// <summary>
        /// The common denied result is required, not allowed and not activated, with the
        /// pending-activation label; callers supply only the reason.
        /// </summary>
        private static LicenseStatus Deny(string reason)
        {
            return new LicenseStatus
            {
                Required = true,
                Allowed = false,
                Activated = false,
                Reason = reason,
                StatusLabel = "待激活"
            };
        }

        /// <summary>
        /// Returns empty when rootDir is null or blank after trimming trailing separators, and
        /// callers treat an empty path as having no cache.
        /// </summary>
        private static string CachePath(string rootDir)
        {
            string root = (rootDir ?? "").TrimEnd('\\', '/');
            if (string.IsNullOrEmpty(root))
                return "";
            return Path.Combine(root, "config", "config", "license_cache.json");
        }

        /// <summary>
        /// Any failure is swallowed, so caching never interrupts Resolve.
        /// </summary>
        private static void SaveCache(string rootDir, string clientId, LicenseStatus status)
        {
            string path = CachePath(rootDir);
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                // Creates the folder chain first, since WriteAllText does not create directories.
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? path);
                LicenseCacheEntry entry = new LicenseCacheEntry
                {
                    ClientId = clientId,
                    Required = status.Required,
                    Allowed = status.Allowed,
                    Activated = status.Activated || status.Allowed,
                    ExpiresAtUtc = status.ExpiresAt ?? "",
                    Reason = status.Reason ?? "",
                    SavedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                };
                // No status_label is written, so a label loaded from this file is empty and
                // LoadCached replaces it with its default.
                StringBuilder sb = new StringBuilder(256);
                sb.Append('{');
                sb.Append("\"client_id\":").Append(JsonHelper.Quote(entry.ClientId)).Append(',');
                sb.Append("\"required\":").Append(entry.Required ? "true" : "false").Append(',');
                sb.Append("\"allowed\":").Append(entry.Allowed ? "true" : "false").Append(',');
                sb.Append("\"activated\":").Append(entry.Activated ? "true" : "false").Append(',');
                sb.Append("\"expires_at_utc\":").Append(JsonHelper.Quote(entry.ExpiresAtUtc)).Append(',');
                sb.Append("\"reason\":").Append(JsonHelper.Quote(entry.Reason)).Append(',');
                sb.Append("\"saved_at_utc\":").Append(JsonHelper.Quote(entry.SavedAtUtc));
                sb.Append('}');
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds a status from the cache file and re-applies the license rules against the
        /// current clock. It returns null for no path, no file, a client mismatch or a read error,
        /// and otherwise either the stored status or a Deny. A cache with no client_id is accepted
        /// for any client, and ids compare ignoring case.
        /// </summary>
        private static LicenseStatus LoadCached(string rootDir, string clientId)
        {
            string path = CachePath(rootDir);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                string cachedClient = JsonHelper.GetString(json, "client_id", "");
                if (!string.IsNullOrEmpty(cachedClient) &&
                    !string.Equals(cachedClient, clientId, StringComparison.OrdinalIgnoreCase))
                    return null;

                // Missing keys lean toward denial: required, not allowed and not activated.
                LicenseStatus status = new LicenseStatus
                {
                    Required = JsonHelper.GetBool(json, "required", true),
                    Allowed = JsonHelper.GetBool(json, "allowed", false),
                    Activated = JsonHelper.GetBool(json, "activated", false),
                    ExpiresAt = JsonHelper.GetString(json, "expires_at_utc", ""),
                    Reason = JsonHelper.GetString(json, "reason", ""),
                    StatusLabel = JsonHelper.GetString(json, "status_label", "")
                };

                if (!status.Activated && !status.Allowed)
                    return Deny(string.IsNullOrWhiteSpace(status.Reason) ? "需要后台激活后才能使用" : status.Reason);

                DateTime? expires = ParseUtcTime(status.ExpiresAt);
                if (expires.HasValue)
                {
                    // Whole days remaining are truncated and floored at zero. Example: expiry 2.7
                    // days ahead gives 2. Expiry half a day ago gives -0.5, which becomes 0, and
                    // the check below then denies.
                    double daysLeft = (expires.Value - DateTime.UtcNow).TotalDays;
                    status.DaysLeft = Math.Max(0, (int)daysLeft);
                    if (expires.Value < DateTime.UtcNow)
                        return Deny("授权已到期，请联系管理员续期");
                }

                // An activated entry that is no longer allowed is denied after the expiry check,
                // so the expiry reason takes precedence.
                if (!status.Allowed)
                    return Deny(string.IsNullOrWhiteSpace(status.Reason) ? "需要后台激活后才能使用" : status.Reason);

                if (string.IsNullOrWhiteSpace(status.StatusLabel))
                    status.StatusLabel = "正常";
                return status;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The exact format written by SaveCache is tried first, then a general invariant-culture
        /// parse, and a value without a zone is taken as UTC. Empty or unparseable input gives
        /// null, which LoadCached treats as having no expiry.
        /// </summary>
        private static DateTime? ParseUtcTime(string value)
        {
            string s = (value ?? "").Trim();
            if (string.IsNullOrEmpty(s))
                return null;

            DateTime parsed;
            if (DateTime.TryParseExact(
                s,
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed))
                return parsed.ToUniversalTime();

            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return parsed.ToUniversalTime();
            return null;
        }

        private static string BuildClientPayload(string clientId)
        {
            StringBuilder sb = new StringBuilder(96);
            sb.Append('{');
            sb.Append("\"client_id\":").Append(JsonHelper.Quote(clientId));
            sb.Append('}');
            return sb.ToString();
        }

        private static string BuildActivatePayload(string clientId, string code)
        {
            StringBuilder sb = new StringBuilder(160);
            sb.Append('{');
            sb.Append("\"client_id\":").Append(JsonHelper.Quote(clientId)).Append(',');
            // The code is trimmed and uppercased before sending, so " abc12 " is sent as "ABC12".
            sb.Append("\"code\":").Append(JsonHelper.Quote((code ?? "").Trim().ToUpperInvariant()));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Unlike LoadCached, missing keys lean toward permission: no "allowed" key means allowed
        /// and no "required" key means not required. days_left is applied only when its string
        /// value parses as an integer, and any allowed status is also marked activated.
        /// </summary>
        private static LicenseStatus ParseStatus(string json)
        {
            LicenseStatus status = new LicenseStatus
            {
                Required = JsonHelper.GetBool(json, "required", false),
                Allowed = JsonHelper.GetBool(json, "allowed", true),
                Activated = JsonHelper.GetBool(json, "activated", false),
                Reason = JsonHelper.GetString(json, "reason", ""),
                StatusLabel = JsonHelper.GetString(json, "status_label", ""),
                ExpiresAt = JsonHelper.GetString(json, "license_expires_at", ""),
                Message = JsonHelper.GetString(json, "message", "")
            };

            int daysLeft;
            if (int.TryParse(JsonHelper.GetString(json, "days_left", ""), out daysLeft))
                status.DaysLeft = daysLeft;

            if (status.Allowed && !status.Activated)
                status.Activated = true;

            return status;
        }

        /// <summary>
        /// Sends UTF-8 JSON with a 10-second timeout and returns the body as text. HttpWebRequest
        /// throws on connection failures and on HTTP error statuses, and callers catch these.
        /// </summary>
        private static string PostJson(string url, string payload)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = 10000;
            request.ContentType = "application/json;charset=UTF-8";

            byte[] body = Encoding.UTF8.GetBytes(payload);
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
