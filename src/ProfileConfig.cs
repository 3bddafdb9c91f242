using System.Collections.Generic;

namespace LotteryMonitor
{
    internal sealed class ProfileConfig
    {
        public string Name;
        public string LotteryCode;
        public string Domain;
        public int RefreshSeconds;
        public static List<ProfileConfig> LoadAll(string settingsJson) { return new List<ProfileConfig>(); }
    }
}
