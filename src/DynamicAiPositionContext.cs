/*
 * Holds per-position values as plain mutable fields: position, center ball, miss streak, tier and
 * window labels, local codes, and three top-scheme arrays all sized SchemeArena.TopSchemeCount.
 */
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
        public string[] TopSchemeNames = new string[SchemeArena.TopSchemeCount];
        public string[] TopSchemeCodes = new string[SchemeArena.TopSchemeCount];
        public int[] TopSchemeScores = new int[SchemeArena.TopSchemeCount];
        public string PerPositionBestName = "";
    }
}
