using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LotteryMonitor
{
    /// <summary>使用统计上报：每个事件在线程池上 POST 到 {usage}/events，失败忽略，不阻塞界面线程。</summary>
    internal sealed class UsageReporter
    {
        private readonly string _eventsUrl;
        private readonly string _accessToken;
        private readonly string _clientId;
        private readonly bool _enabled;

        public UsageReporter(string usageBaseUrl, string accessToken, string clientId, bool enabled)
        {
            var baseUrl = MonitorConfigResolver.NormalizeUsageBaseUrl(usageBaseUrl);
            _eventsUrl = baseUrl.Length > 0 ? baseUrl + "/events" : "";
            _accessToken = accessToken ?? "";
            _clientId = (clientId ?? "").Trim();
            _enabled = enabled;
        }

        public bool IsActive { get { return _enabled && _eventsUrl.Length > 0 && _clientId.Length > 0; } }

        public void Report(string eventType, string profileName, string lotteryCode, int tabIndex, string tabName, string detail)
        {
            if (!IsActive || string.IsNullOrEmpty(eventType)) return;
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"client_id\":").Append(JsonHelper.Quote(_clientId)).Append(',');
            sb.Append("\"event_type\":").Append(JsonHelper.Quote(eventType)).Append(',');
            sb.Append("\"profile\":").Append(JsonHelper.Quote(profileName)).Append(',');
            sb.Append("\"lottery_code\":").Append(JsonHelper.Quote(lotteryCode)).Append(',');
            sb.Append("\"tab_index\":").Append(tabIndex).Append(',');
            sb.Append("\"tab_name\":").Append(JsonHelper.Quote(tabName)).Append(',');
            sb.Append("\"detail\":").Append(JsonHelper.Quote(detail)).Append(',');
            sb.Append("\"access_token\":").Append(JsonHelper.Quote(_accessToken)).Append(',');
            sb.Append("\"app_version\":").Append(JsonHelper.Quote(MainForm.AppVersion)).Append(',');
            sb.Append("\"ts\":").Append(JsonHelper.Quote(DateTime.Now.ToString("o")));
            sb.Append('}');
            var body = Encoding.UTF8.GetBytes(sb.ToString());
            var url = _eventsUrl;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.Timeout = 10000;
                    req.ContentType = "application/json;charset=UTF-8";
                    req.ContentLength = body.Length;
                    using (var stream = req.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                    using (req.GetResponse()) { }
                }
                catch { }
            });
        }

        /// <summary>已有标识原样（去空白）返回；否则由本机标识导出，同一台电脑每次相同。</summary>
        public static string EnsureClientId(string existing)
        {
            if (!string.IsNullOrWhiteSpace(existing)) return existing.Trim();
            return "pc-" + MachineIdHelper.ComputeMachineId();
        }
    }
}
