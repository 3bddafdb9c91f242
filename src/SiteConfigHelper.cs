using System;
using System.IO;
using System.Text;

namespace LotteryMonitor
{
    /// <summary>网站地址与统计上报地址互相补全；本地 monitor.json 记录当前的服务地址。</summary>
    internal static class SiteConfigHelper
    {
        /// <summary>
        /// Trims all four URLs first, so null becomes "" and the length checks below hold. The
        /// website base is filled before the usage URL, so when only one is set the other is
        /// derived once. When both are empty, nothing is filled.
        /// </summary>
        public static void EnsureSiteUrls(AppSettings settings)
        {
            if (settings == null) return;
            settings.WebsiteBaseUrl = TrimUrl(settings.WebsiteBaseUrl);
            settings.UsageServerUrl = TrimUrl(settings.UsageServerUrl);
            settings.MonitorConfigUrl = TrimUrl(settings.MonitorConfigUrl);
            settings.UpdateManifestUrl = TrimUrl(settings.UpdateManifestUrl);
            if (settings.WebsiteBaseUrl.Length == 0 && settings.UsageServerUrl.Length > 0)
                settings.WebsiteBaseUrl = DeriveWebsiteBaseFromServerUrl(settings.UsageServerUrl);
            if (settings.UsageServerUrl.Length == 0 && settings.WebsiteBaseUrl.Length > 0)
                settings.UsageServerUrl = settings.WebsiteBaseUrl + "/api/usage";
        }

        public static void SyncMonitorJson(string rootDir, AppSettings settings)
        {
            if (string.IsNullOrEmpty(rootDir) || settings == null) return;
            try
            {
                var path = Path.Combine(rootDir, "config", "config", "monitor.json");
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"usage_server_url\":").Append(JsonHelper.Quote(settings.UsageServerUrl)).Append(',');
                sb.Append("\"website_base_url\":").Append(JsonHelper.Quote(settings.WebsiteBaseUrl)).Append(',');
                sb.Append("\"monitor_config_url\":").Append(JsonHelper.Quote(settings.MonitorConfigUrl)).Append(',');
                sb.Append("\"update_manifest_url\":").Append(JsonHelper.Quote(settings.UpdateManifestUrl));
                sb.Append('}');
                var json = sb.ToString();
                // Skips the write when the file already holds exactly this text. The fixed key
                // order keeps that comparison stable from call to call.
                if (File.Exists(path) && AtomicFileIo.ReadAllTextShared(path, Encoding.UTF8) == json) return;
                AtomicFileIo.WriteAllTextAtomic(path, json, null);
            }
            catch { }
        }

        /// <summary>http(s)://主机[:端口]，若路径中有 /api 则保留其前的路径；无效地址返回空串。</summary>
        public static string DeriveWebsiteBaseFromServerUrl(string serverUrl)
        {
            Uri uri;
            if (!Uri.TryCreate((serverUrl ?? "").Trim(), UriKind.Absolute, out uri)) return "";
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return "";
            var path = uri.AbsolutePath;
            var idx = (path + "/").IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            var prefix = idx > 0 ? path.Substring(0, idx) : "";
            return (uri.GetLeftPart(UriPartial.Authority) + prefix).TrimEnd('/');
        }

        private static string TrimUrl(string url)
        {
            // Removes every trailing slash, not just one, so later appends never double up.
            return (url ?? "").Trim().TrimEnd('/');
        }
    }
}
