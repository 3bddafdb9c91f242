namespace LotteryMonitor
{
    internal sealed class DynamicAiPositionContext
    {
        public int Position;
        public int CenterBall;
        public int MissStreak;
        public bool ArenaSynthesisMode;
        public string TierName = "";
        public string WindowLabel = "";
        public string LocalCodes = "";
        public string[] TopSchemeNames = new string[3];
        public string[] TopSchemeCodes = new string[3];
        public int[] TopSchemeScores = new int[3];
        public string PerPositionBestName = "";
    }
}
