/*
 * Builds profile settings from each object in the first "profiles" array of a settings JSON text.
 * Only entries whose trimmed name and lottery code are both non-empty are kept.
 */
using System;
using System.Collections.Generic;

namespace LotteryMonitor
{
    /// <summary>settings.json 的 "profiles" 数组中的一个玩法：名称、彩种代码、开奖站点域名、刷新秒数、api68 备用接口地址。</summary>
    internal sealed class ProfileConfig
    {
        public string Name;
        public string LotteryCode;
        public string Domain;
        public int RefreshSeconds;
        public string OpenApiUrl;

        public static List<ProfileConfig> LoadAll(string settingsJson)
        {
            var list = new List<ProfileConfig>();
            foreach (string obj in JsonHelper.GetObjectsInArray(settingsJson, "profiles"))
            {
                var p = new ProfileConfig
                {
                    Name = JsonHelper.GetString(obj, "name", "").Trim(),
                    LotteryCode = JsonHelper.GetString(obj, "lottery_code", "").Trim(),
                    Domain = JsonHelper.GetString(obj, "domain", null),
                    RefreshSeconds = JsonHelper.GetInt(obj, "refresh_seconds", 0),
                    OpenApiUrl = JsonHelper.GetString(obj, "open_api_url", "")
                };
                // Domain defaults to null and is not trimmed, refresh_seconds defaults to 0 and
                // open_api_url to empty. Entries keep file order, and duplicates are kept.
                if (p.Name.Length > 0 && p.LotteryCode.Length > 0) list.Add(p);
            }
            return list;
        }
    }
}
