using System;
using System.Collections.Generic;

namespace LotteryMonitor
{
    /// <summary>
    /// api68 备用开奖接口（profile 的 open_api_url）：GET {open_api_url}?lotCode={彩种}&amp;rows={期数}
    /// → 纯文本，每行一期：期号|yyyy-MM-dd HH:mm:ss|03,10,01,…（新在前）。
    /// 未配置地址或无数据返回 null；HTTP 错误以带响应的 WebException 抛出。
    /// </summary>
    internal static class OpenLotteryFetcher
    {
        public static string FetchCacheJson(ProfileConfig profile, bool fast)
        {
            if (string.IsNullOrWhiteSpace(profile.OpenApiUrl)) return null;
            // Joins with "&" when the configured URL already carries a query string, "?"
            // otherwise.
            string url = profile.OpenApiUrl.Trim() + (profile.OpenApiUrl.IndexOf('?') >= 0 ? "&" : "?") + "lotCode="
                + Uri.EscapeDataString(profile.LotteryCode ?? "") + "&rows=" + SiteLotteryFetcher.FetchCount(profile, fast);
            var records = new List<DrawRecord>();
            foreach (string line in SiteLotteryFetcher.Download(url, fast).Split('\n'))
            {
                string[] parts = line.Split('|');
                // Skips lines with fewer than three fields or a blank issue number, including the
                // empty piece after a trailing newline.
                if (parts.Length >= 3 && parts[0].Trim().Length > 0)
                    records.Add(SiteLotteryFetcher.MakeRecord(parts[0], parts[1], parts[2].Split(',')));
            }
            return SiteLotteryFetcher.ToCacheJson(profile, records);
        }
    }
}
