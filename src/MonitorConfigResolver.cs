using System;
using System.IO;
using System.Net;
using System.Text;

namespace LotteryMonitor
{
    /// <summary>统计上报/授权服务地址（…/api/usage）：设置中的 usage_server_url，其次远程 monitor_config_url，再次网站地址。</summary>
    internal static class MonitorConfigResolver
    {
        /// <summary>
        /// Precedence is local usage_server_url, then the remote config's usage_server_url, then
        /// its website_base_url. Any exception, network or parse, yields "", so callers must treat
        /// "" as no server.
        /// </summary>
        public static string Resolve(string rootDir, AppSettings settings)
        {
            if (settings == null) return "";
            try
            {
                // Called before the checks below, so the URL fields they read reflect whatever
                // this sets.
                SiteConfigHelper.EnsureSiteUrls(settings);
                if (!string.IsNullOrWhiteSpace(settings.UsageServerUrl))
                    return NormalizeUsageBaseUrl(settings.UsageServerUrl);
                if (!string.IsNullOrWhiteSpace(settings.MonitorConfigUrl))
                {
                    var json = FetchText(settings.MonitorConfigUrl);
                    var url = JsonHelper.GetString(json, "usage_server_url", "");
                    if (string.IsNullOrWhiteSpace(url))
                        url = JsonHelper.GetString(json, "website_base_url", "");
                    if (!string.IsNullOrWhiteSpace(url))
                        return NormalizeUsageBaseUrl(url);
                }
            }
            catch { }
            return "";
        }

        public static string NormalizeUsageBaseUrl(string url)
        {
            var apiBase = CloudApiClient.NormalizeApiBase(url);
            // An empty base stays empty rather than becoming a bare "/usage".
            return apiBase.Length == 0 ? "" : apiBase + "/usage";
        }

        private static string FetchText(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // 8000 ms each for the response and for every read, so a slow config host cannot stall
            // resolution indefinitely.
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
