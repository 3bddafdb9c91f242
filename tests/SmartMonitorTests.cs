using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LotteryMonitor.Tests
{
    public sealed class SmartMonitorTests : IClassFixture<StubServer>
    {
        private readonly StubServer _stub;
        public SmartMonitorTests(StubServer stub) { _stub = stub; }

        private static readonly Type Reader = typeof(ExternalSchemeReader);

        /// <summary>多方方案日志 as its list view holds it: 序号, 期号, 名次, 号码, 备用号码, 开奖, …, 状态, 轮次; older issue first, a header row, rank 4 twice in the latest issue.</summary>
        private static List<ExternalSchemeRow> ReadSchemeList()
        {
            // A header row; ParseRow returns null for it, leaving 21 rows.
            var cols = new List<string[]> { new[] { "序号", "期号", "名次", "号码", "", "开奖", "", "", "状态", "轮次" } };
            for (int rank = 1; rank <= 10; rank++)
                cols.Add(new[] { rank.ToString(), "202612100466", rank.ToString(), "1234", "", "1", "", "", "失败", "1" });
            for (int rank = 1; rank <= 10; rank++)
                cols.Add(new[] { (10 + rank).ToString(), "202612100467", rank.ToString(), rank == 4 ? "" : "0123456" + (rank % 10), rank == 4 ? "99999999" : "", rank.ToString(), "", "", rank % 2 == 0 ? "中" : "失败", rank <= 3 ? "" : "第" + (rank % 3 + 1) + "轮" });
            // A second rank 4 row of the latest issue, which deduplication keeps.
            cols.Add(new[] { "21", "202612100467", "4", "45678901", "", "4", "", "", "中", "2" });
            var rows = new List<ExternalSchemeRow>();
            foreach (string[] c in cols)
            {
                // Columns 6 and 7 are not passed to ParseRow.
                var row = (ExternalSchemeRow)FormDriver.Call(Reader, "ParseRow", c[0], c[1], c[2], c[3], c[4], c[5], c[8], c[9]);
                if (row != null) rows.Add(row);
            }
            return rows;
        }

        [Fact]
        public void ParsesListRowsAndTextLinesAndPrefersTheFullList()
        {
            List<ExternalSchemeRow> list = ReadSchemeList();
            Assert.Equal(21, list.Count);
            // Index 13 is the fourth row of the latest issue (10 + 3): its empty 号码 is filled from
            // 备用号码 and "第2轮" parses to 2.
            ExternalSchemeRow r4 = list[13];
            Assert.Equal(new object[] { 4, "202612100467", "99999999", "4", "中", 2 }, new object[] { r4.Rank, r4.Issue, r4.Numbers, r4.DrawResult, r4.Status, r4.Round });
            // An empty round reads as 1.
            Assert.Equal(1, list[10].Round);

            Assert.Null(FormDriver.Call(Reader, "ParseRow", "1", "序号", "11", "12345678", "", "", "", ""));
            // The issue is in the first field and the rank in the second; both are still found.
            ExternalSchemeRow shifted = (ExternalSchemeRow)FormDriver.Call(Reader, "ParseRow", "202612100467", "3", "名次?", "12345678", "", "", "", "");
            Assert.Equal(new object[] { 3, "202612100467" }, new object[] { shifted.Rank, shifted.Issue });

            // Comma-separated codes are joined into "34567890".
            ExternalSchemeRow line = ExternalSchemeUiaReader.ParseRowLine("7\t202612100467\t5\t3,4,5,6,7,8,9,0\t成功\t6\t1.98\t3");
            Assert.Equal(new object[] { 5, "202612100467", "34567890", "6", "成功", 3 }, new object[] { line.Rank, line.Issue, line.Numbers, line.DrawResult, line.Status, line.Round });
            // "未中" is normalised to "失败".
            Assert.Equal("失败", ExternalSchemeUiaReader.ParseRowLine("202612100467 2 12345678 未中 1").Status);
            Assert.Null(ExternalSchemeUiaReader.ParseRowLine("序号 期号 名次 号码 开奖 状态 轮次"));
            // Rank 11 is outside 1..10, so the line is rejected.
            Assert.Null(ExternalSchemeUiaReader.ParseRowLine("202612100467 11 12345678 中 1"));

            var fewLines = new List<ExternalSchemeRow> { line };
            int listScore2 = (int)FormDriver.Call(Reader, "ScoreSchemeRows", list, 2);
            Assert.True(listScore2 > (int)FormDriver.Call(Reader, "ScoreSchemeRows", fewLines, 2));
            // For this list, raising the second argument from 1 to 2 adds exactly 10 to the score.
            Assert.Equal(10, listScore2 - (int)FormDriver.Call(Reader, "ScoreSchemeRows", list, 1));

            Assert.Equal("202612100467", ExternalSchemeReader.GetLatestIssue(list));
            List<ExternalSchemeRow> latest = list.Where(r => r.Issue == "202612100467").ToList();
            FormDriver.Call(Reader, "DeduplicateByRank", latest);
            // After deduplication, one row per rank, in rank order.
            Assert.Equal(Enumerable.Range(1, 10), latest.Select(r => r.Rank));
            Assert.Equal("45678901", latest[3].Numbers);
        }

        [Fact]
        public void AMissedRowIsNotCountedAsAHit()
        {
            // 状态列「未中」, the draw's number not among the row's codes
            var missed = (ExternalSchemeRow)FormDriver.Call(Reader, "ParseRow", "3", "202612100467", "3", "1234", "", "9", "未中", "2");
            // Only the status differs between the two checks below, so the status alone decides
            // the hit here.
            Assert.False((bool)FormDriver.Call(typeof(MainForm), "IsExternalSchemeHit", missed));
            Assert.False((bool)FormDriver.Call(Reader, "IsHitStatus", missed.Status));
            missed.Status = "中";
            Assert.True((bool)FormDriver.Call(typeof(MainForm), "IsExternalSchemeHit", missed));
            Assert.True((bool)FormDriver.Call(Reader, "IsHitStatus", missed.Status));
        }

        [Fact]
        public void WithoutBindingNothingIsReadAndWindowLookupsFailSafely()
        {
            List<ExternalSchemeRow> rows;
            string error;
            // A zero handle means no bound window: false, this message, and an empty list rather
            // than null.
            Assert.False(ExternalSchemeReader.TryReadSchemeRows(IntPtr.Zero, 2, out rows, out error));
            Assert.Equal("尚未绑定窗口", error);
            Assert.Empty(rows);
            // An empty title and class match no window.
            Assert.Equal(IntPtr.Zero, Win32Native.FindBoundWindow("", ""));
            Assert.Equal(IntPtr.Zero, Win32Native.FindBoundWindow("多方方案日志 - 不存在的窗口", "WindowsForms10.Window.8.app.0"));
        }

        [Fact]
        public void SchemeRowsFillTheBottomRowsBehindTheLicenceGate()
        {
            using (MainForm main = OutputWindowDriver.Start(_stub.Port))
            {
                OutputWindowDriver.SelectTab(main, 14);
                // No window is bound, so syncing fails and every issue box keeps "-".
                Assert.False((bool)FormDriver.Call(main, "SyncSmartMonitorFromExternalWindow", true));
                Assert.All(FormDriver.Get<StatsSectionUi>(main, "_positionSection").SmartMonitorSchemeIssueBoxes, b => Assert.Equal("-", b.Text));

                List<ExternalSchemeRow> rows = ReadSchemeList().Where(r => r.Issue == "202612100467").ToList();
                FormDriver.Call(Reader, "DeduplicateByRank", rows);
                foreach (ExternalSchemeRow er in rows)
                {
                    StatsRowUi row = (StatsRowUi)FormDriver.Call(main, "FindDynamicFunctionRowByRank", er.Rank);
                    // Streak is round - 1 clamped to 0..2: rank 4 in round 2 gives 1.
                    row.DynamicMissStreak = Math.Max(0, Math.Min(2, er.Round - 1));
                    FormDriver.Call(main, "ApplyExternalSchemeNumbersToRow", row, er, "PK10JSC");
                }

                StatsRowUi r2 = OutputWindowDriver.BottomRow(main, 1);
                DataGridViewRow g2 = r2.Grid.Rows[1];
                // Rank 2's eight codes 0,1,2,3,4,5,6,2 appear with 0 as "10"; the last two cells
                // hold "--".
                Assert.Equal(new[] { "10", "1", "2", "3", "4", "5", "6", "2", "--", "--" }, Enumerable.Range(0, 10).Select(i => (string)g2.Cells[i].Value));
                Assert.Equal("8", r2.HideCountBox.Text);
                Assert.Equal("01234562", r2.HiddenNumbersBox.Text);
                Assert.Equal(2, r2.DynamicLastCenter);
                StatsRowUi r4 = OutputWindowDriver.BottomRow(main, 3);
                // Rank 4 uses the deduplicated row's codes, not 99999999.
                Assert.Equal("45678901", r4.HiddenNumbersBox.Text);
                Assert.Equal(1, r4.DynamicMissStreak);
                FormDriver.Close(main);
            }
        }
    }
}
