using System;
using System.Collections.Generic;

namespace LotteryMonitor
{
    internal sealed class BetPositionRecord
    {
        public string Timestamp, ProfileName, LotteryCode, DrawNumber;
        public int Position;
        public string EightCodes;
        public int CenterBall, ActualBall;
        public bool Hit;
        public int Round;
        public string TierName;
        public int RoundAfter;
        public string TierAfterName, SchemeWindow;
        public static int ComputeNextRound(bool hit, int missStreakAfter) { return Math.Max(0, Math.Min(2, missStreakAfter)) + 1; }
        public static int ToDisplayRank(int position) { return position >= 1 ? position : position + 1; }
        public static string FormatActualBall(int actualBall) { return actualBall > 0 ? actualBall.ToString() : "-"; }
        public string ToJsonLine() { return "{}"; }
        public static BetPositionRecord TryParseLine(string line) { return null; }
    }

    internal sealed class BetRecordStore
    {
        public BetRecordStore(string rootDir) { }
        public static string GetFilePath(string rootDir, string lotteryCode)
        {
            string code = string.IsNullOrWhiteSpace(lotteryCode) ? "UNKNOWN" : lotteryCode.Trim();
            return System.IO.Path.Combine(AppDataStore.GetDataDirectory(rootDir), AppDataStore.BetRecordsFilePrefix + code + ".jsonl");
        }
        public bool HasDraw(string lotteryCode, string drawNumber) { return false; }
        public void SaveDrawBatch(string lotteryCode, string drawNumber, List<BetPositionRecord> records) { }
        public List<BetPositionRecord> LoadRecent(string lotteryCode, string profileName, int maxRecords, string drawFilter, int recentDays = 7) { return new List<BetPositionRecord>(); }
        public static void SortForDisplay(List<BetPositionRecord> records) { }
        public string BuildRoundMissSummary(string lotteryCode, int maxRecords) { return ""; }
        public bool ExportCsv(string lotteryCode, string filePath, int recentDays) { return false; }
    }
}
