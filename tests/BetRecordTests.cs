using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LotteryMonitor.Tests
{
    /// <summary>Runs the dynamic-capture engine of a shown MainForm over three draws (the first only sets the centres), as each new draw does.</summary>
    public sealed class BetEngineRun : IDisposable
    {
        public const string Code = "PK10JSC";
        public readonly StubServer Stub = new StubServer();
        public readonly string Root;
        internal readonly List<DrawRecord> Draws;
        public readonly string[] Lines, LinesAfterReprocess;
        public readonly string Position10Box;

        public BetEngineRun()
        {
            // the draw sources point at a closed port, so that the engine sees only this test's draws; without the
            // list-sticky pick (a background worker) the codes each draw is judged against don't depend on timing
            Root = TestRoot.CreateAppRoot(Stub.Port, "domain", "\"127.0.0.1:1\"", "open_api_url", "\"http://127.0.0.1:1/api68\"",
                "dynamic_list_scheme_stick_enabled", "false");
            // The three draws are newest first; the oldest only sets the centres, so two draws are
            // judged.
            Draws = BetRecordTests.MakeDraws(3);
            using (var form = new MainForm())
            {
                FormDriver.Show(form, null);
                // on 位置次数查询 the 10th row shows its position as "0"
                FormDriver.All(form).OfType<Button>().Single(b => b.Text == "位置次数查询").PerformClick();
                var rows = (IEnumerable<StatsRowUi>)FormDriver.Call(form, "EnumerateDynamicFunctionRows");
                StatsRowUi tenth = rows.First(r => r.RowIndex == 9);
                // An empty string means the position box was hidden.
                Position10Box = tenth.PositionBox.Visible ? tenth.PositionBox.Text : "";
                for (int n = 1; n <= 3; n++)
                    FormDriver.Call(form, "AdvanceDynamicSharedSchemeState", Draws.Skip(3 - n).ToList(), Code);
                string path = BetRecordStore.GetFilePath(Root, Code);
                Lines = File.ReadAllLines(path, Encoding.UTF8);
                // a catch-up run that goes over the newest draw again (e.g. older runtime state after a crash)
                FormDriver.Set(form, "_dynamicSharedLastProcessedDraw", Draws[1].DrawNumber);
                // Draws[0] is judged again here, and the test expects no duplicate lines from it.
                FormDriver.Call(form, "AdvanceDynamicSharedSchemeState", Draws, Code);
                LinesAfterReprocess = File.ReadAllLines(path, Encoding.UTF8);
                FormDriver.Close(form);
            }
        }

        public void Dispose() { Stub.Dispose(); }
    }

    public sealed class BetRecordTests : IClassFixture<BetEngineRun>
    {
        private readonly BetEngineRun _run;
        public BetRecordTests(BetEngineRun run) { _run = run; }

        /// <summary>Newest first, each a permutation of 1-10, times of the last minutes.</summary>
        internal static List<DrawRecord> MakeDraws(int count, int first = 1)
        {
            var list = new List<DrawRecord>();
            // The seed depends only on first, so calls with the same first get the same
            // permutations.
            var rnd = new Random(7 + first);
            for (int i = first + count - 1; i >= first; i--)
            {
                // With count 3 and first 1, i = 3 gives now - 1 min and i = 1 gives now - 3 min,
                // so the newest draw comes first.
                DateTime t = DateTime.Now.AddMinutes(i - first - count);
                // The draw number is the date followed by i in four digits, for example the date
                // plus "0003" for i = 3.
                var r = new DrawRecord { DrawNumber = t.ToString("yyyyMMdd") + i.ToString("0000"), TimeText = t.ToString("HH:mm:ss"), DrawTimeLocal = t,
                    DrawTimeMs = (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds };
                foreach (int b in Enumerable.Range(1, 10).OrderBy(x => rnd.Next())) r.Numbers.Add(b.ToString());
                list.Add(r);
            }
            return list;
        }

        [Fact]
        public void EngineWritesTenPositionsPerDrawOnce()
        {
            Assert.Equal("0", _run.Position10Box); // the 10th row shows its position as "0"
            // There are 2 judged draws times 10 positions, and no line for the draw that only set
            // the centres.
            Assert.Equal(20, _run.Lines.Length);
            Assert.Equal(_run.Lines, _run.LinesAfterReprocess);
            var records = _run.Lines.Select(BetPositionRecord.TryParseLine).ToList();
            for (int d = 0; d < 2; d++)
            {
                DrawRecord draw = _run.Draws[d], previous = _run.Draws[d + 1];
                var mine = records.Where(r => r.DrawNumber == draw.DrawNumber).OrderBy(r => r.Position).ToList();
                Assert.Equal(Enumerable.Range(1, 10), mine.Select(r => r.Position));
                foreach (var r in mine)
                {
                    Assert.Equal(BetEngineRun.Code, r.LotteryCode);
                    Assert.Equal(int.Parse(draw.Numbers[r.Position - 1]), r.ActualBall);
                    // The centre is the previous draw's ball at the same position.
                    Assert.Equal(int.Parse(previous.Numbers[r.Position - 1]), r.CenterBall);
                    Assert.Equal(8, r.EightCodes.Length);
                    // The hit test uses the ball modulo 10, so ball 10 matches the code "0".
                    Assert.Equal(r.EightCodes.Contains((r.ActualBall % 10).ToString()), r.Hit);
                    // The older judged draw starts at round 1; after that, each round equals the
                    // RoundAfter of the same position in the previous draw.
                    Assert.Equal(d == 1 ? 1 : records.First(p => p.DrawNumber == previous.DrawNumber && p.Position == r.Position).RoundAfter, r.Round);
                    Assert.StartsWith("前", r.SchemeWindow);
                }
            }
        }

        [Fact]
        public void PanelListsFiltersAndSumsRounds()
        {
            var store = new BetRecordStore(_run.Root);
            Assert.True(store.HasDraw(BetEngineRun.Code, _run.Draws[0].DrawNumber));
            // The oldest draw only set centres, so it has no bet records.
            Assert.False(store.HasDraw(BetEngineRun.Code, _run.Draws[2].DrawNumber));
            var all = store.LoadRecent(BetEngineRun.Code, null, 300, null, recentDays: 7);
            Assert.Equal(20, all.Count);
            Assert.Equal(15, store.LoadRecent(BetEngineRun.Code, null, 15, null).Count);
            Assert.Empty(store.LoadRecent(BetEngineRun.Code, "幸运飞艇", 300, null));
            // An empty profile name filters nothing, the same as null.
            var one = store.LoadRecent(BetEngineRun.Code, "", 20, _run.Draws[1].DrawNumber);
            Assert.Equal(10, one.Count);
            Assert.All(one, r => Assert.Equal(_run.Draws[1].DrawNumber, r.DrawNumber));

            BetRecordStore.SortForDisplay(all);
            Assert.Equal(_run.Draws[0].DrawNumber, all[0].DrawNumber);
            // Display order is newest draw first, then positions 1 to 10 within each draw.
            Assert.Equal(_run.Draws[1].DrawNumber, all[10].DrawNumber);
            Assert.Equal(Enumerable.Range(1, 10), all.Take(10).Select(r => r.Position));

            // The header shows the number of records actually counted (20), not the limit of 2000.
            string summary = store.BuildRoundMissSummary(BetEngineRun.Code, 2000);
            var text = new StringBuilder("近20条：");
            for (int round = 1; round <= 3; round++)
                text.Append(round > 1 ? " · " : "").Append("第" + round + "轮 中" + all.Count(r => r.Round == round && r.Hit) + "/未中" + all.Count(r => r.Round == round && !r.Hit));
            text.Append("（第3轮没中 " + all.Count(r => r.Round == 3 && !r.Hit) + " 次）");
            Assert.Equal(text.ToString(), summary);
            Assert.StartsWith("近5条：", store.BuildRoundMissSummary(BetEngineRun.Code, 5));
            Assert.Equal("暂无下注记录", store.BuildRoundMissSummary("LUCKYSB", 2000));
        }

        [Fact]
        public void ExportCsvWritesChineseHeaderAndPanelRows()
        {
            var store = new BetRecordStore(_run.Root);
            string csv = Path.Combine(TestRoot.NewTempDir("csv"), "bets.csv");
            Assert.True(store.ExportCsv(BetEngineRun.Code, csv, 7));
            byte[] bytes = File.ReadAllBytes(csv);
            // The file starts with a UTF-8 byte order mark so the Chinese header is read as UTF-8.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            string[] lines = File.ReadAllLines(csv, Encoding.UTF8);
            Assert.Equal("期号,名次,8码,中心,开出,判中,轮次,次轮,档位,次档,窗口,时间", lines[0]);
            // The header is followed by the 20 panel rows.
            Assert.Equal(21, lines.Length);
            var r = store.LoadRecent(BetEngineRun.Code, null, 20, _run.Draws[0].DrawNumber).First(x => x.Position == 1);
            // The eight codes are written as a quoted ="…" formula so they stay text instead of
            // being read as a number.
            Assert.Equal(string.Join(",", r.DrawNumber, "1", "\"=\"\"" + r.EightCodes + "\"\"\"", r.CenterBall, r.ActualBall, r.Hit ? "中" : "未中",
                "第" + r.Round + "轮", "第" + r.RoundAfter + "轮", r.TierName, r.TierAfterName, r.SchemeWindow, r.Timestamp), lines[1]);
            // With no records, export returns false and creates no file.
            Assert.False(store.ExportCsv("LUCKYSB", csv + "2", 7));
            Assert.False(File.Exists(csv + "2"));
        }

        [Fact]
        public void ZeroBasedLotteryJudgesBallZeroLikeAnyOtherBall()
        {
            // 极速时时彩, 第1名 newest first 0, 9, 0, 7, 9; every tier's window 前1后1
            var draws = new[] { "0", "9", "0", "7", "9" }.Select(b => new DrawRecord { Numbers = { b, "1", "2", "3", "4" } }).ToList();
            int[] one = Enumerable.Repeat(1, 8).ToArray(), order = { 0, 1, 2 };
            // 0 in 9's window (8 9 0) and 9 in 0's window (9 0 1) are hits; 0 in 7's window (6 7 8) and 7 in 9's window are not
            Assert.Equal(2, StatsAnalysis.CountDynamicSchemeHits(draws, 1, 1, 1, 4, true, "SSCJSC"));
            Assert.Equal(4 + 3, StatsAnalysis.CountDynamicSchemeHitsWeighted(draws, 1, 1, 1, 4, true, "SSCJSC"));
            Assert.Equal(2, StatsAnalysis.CountDynamicTierChainHits(draws, 1, order, one, one, 4, true, false, true, "SSCJSC"));
            Assert.Equal(4 + 3, StatsAnalysis.CountDynamicTierChainHitsWeighted(draws, 1, order, one, one, 4, true, false, true, "SSCJSC"));
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0" }, StatsAnalysis.CalcNumberDynamicDisplay(9, 0, one, one, true, "SSCJSC"));
            Assert.Equal(new[] { "2", "3", "4", "5", "6", "7", "8", "9", "0", "1" }, StatsAnalysis.CalcNumberDynamicDisplay(0, 0, one, one, true, "SSCJSC"));
        }
    }

    public sealed class BetRecordStoreTests
    {
        private static BetPositionRecord Rec(string draw, int pos, string ts, string profile = "极速赛车", string code = "PK10JSC")
        {
            return new BetPositionRecord { Timestamp = ts, ProfileName = profile, LotteryCode = code, DrawNumber = draw, Position = pos,
                EightCodes = "12345678", CenterBall = 5, ActualBall = 9, Hit = false, Round = 3, TierName = "未中2", RoundAfter = 1, TierAfterName = "初始", SchemeWindow = "前3后4" };
        }

        [Fact]
        public void LoadRecentSkipsOldForeignAndBrokenLines()
        {
            string root = TestRoot.NewTempDir("bets");
            var store = new BetRecordStore(root);
            string now = DateTime.Now.ToString("o");
            // This record is 8 days old, outside the default 7-day window, but inside a 9-day one.
            store.SaveDrawBatch("PK10JSC", "1", new List<BetPositionRecord> { Rec("1", 1, DateTime.Now.AddDays(-8).ToString("o")) });
            store.SaveDrawBatch("PK10JSC", "2", new List<BetPositionRecord> { Rec("2", 1, now, "幸运飞艇"), Rec("2", 2, now) });
            // A second batch for a draw already in the file is not written, so the file ends with
            // 5 lines rather than 6.
            store.SaveDrawBatch("PK10JSC", "2", new List<BetPositionRecord> { Rec("2", 3, now) });
            // Both the unparsable line and the record with another lottery code are skipped on
            // load.
            File.AppendAllText(BetRecordStore.GetFilePath(root, "PK10JSC"), "not json\n" + Rec("3", 1, now, code: "LUCKYSB").ToJsonLine() + "\n");
            Assert.Equal(new[] { "2" }, store.LoadRecent("PK10JSC", "极速赛车", 300, null).Select(r => r.DrawNumber));
            Assert.Equal(2, store.LoadRecent("PK10JSC", null, 300, null).Count);
            Assert.Equal(3, store.LoadRecent("PK10JSC", null, 300, null, recentDays: 9).Count);
            // A stored record reads back to the same JSON line.
            var back = store.LoadRecent("PK10JSC", "极速赛车", 1, "2")[0];
            Assert.Equal(Rec("2", 2, now).ToJsonLine(), back.ToJsonLine());
            Assert.Equal(5, File.ReadAllLines(BetRecordStore.GetFilePath(root, "PK10JSC")).Length);
            // The summary counts the 8-day-old record and the other profile's record too, giving 3
            // records in all.
            Assert.Equal("近3条：第1轮 中0/未中0 · 第2轮 中0/未中0 · 第3轮 中0/未中3（第3轮没中 3 次）", store.BuildRoundMissSummary("PK10JSC", 2000));
        }

        [Fact]
        public void FilesDroppedIntoImportAreMergedIntoData()
        {
            string root = TestRoot.NewTempDir("import");
            AppDataStore.EnsureReady(root);
            var profile = new ProfileConfig { Name = "极速赛车", LotteryCode = "PK10JSC" };
            List<DrawRecord> draws = BetRecordTests.MakeDraws(5);
            // The database starts with the three oldest draws, and the import brings the two
            // newest, overlapping at draws[2].
            new DrawRecordDatabase(root).MergeAndSave(profile, draws.Skip(2));
            var store = new BetRecordStore(root);
            Assert.False(store.HasDraw("PK10JSC", draws[0].DrawNumber));

            var texts = new List<string>();
            int imported = 0;
            string import = Path.Combine(root, AppDataStore.ImportFolderName);
            File.WriteAllText(Path.Combine(import, "PK10JSC.db"), RecordParser.BuildDbJson(profile, draws.Take(3).ToList(), false), Encoding.UTF8);
            File.WriteAllText(Path.Combine(import, "bet_records_PK10JSC.jsonl"), Rec(draws[0].DrawNumber, 1, DateTime.Now.ToString("o")).ToJsonLine() + "\n");
            // A file the watcher cannot recognise is moved to failed.
            File.WriteAllText(Path.Combine(import, "notes.txt"), "x");
            using (var watcher = new IncomingDataWatcher(root, () => Interlocked.Increment(ref imported), t => { lock (texts) texts.Add(t); }))
            {
                watcher.Start();
                // Starting twice must not scan twice; the import callback fires only once.
                watcher.Start();
                DateTime until = DateTime.Now.AddSeconds(20);
                // the scan reports after it has moved the files
                while ((Directory.GetFiles(import).Length > 0 || texts.Count == 0) && DateTime.Now < until) Thread.Sleep(100);

                Assert.Equal(draws.Select(d => d.DrawNumber), new DrawRecordDatabase(root).Load("PK10JSC").Select(d => d.DrawNumber));
                Assert.True(store.HasDraw("PK10JSC", draws[0].DrawNumber));
                // Batches for a draw that already has bet records are not written, so only the
                // imported record remains.
                store.SaveDrawBatch("PK10JSC", draws[0].DrawNumber, new List<BetPositionRecord> { Rec(draws[0].DrawNumber, 2, DateTime.Now.ToString("o")) });
                Assert.Single(store.LoadRecent("PK10JSC", null, 300, null));
                Assert.Equal(2, Directory.GetFiles(Path.Combine(import, "done")).Length);
                Assert.Single(Directory.GetFiles(Path.Combine(import, "failed")));
                Assert.Equal(1, imported);
                lock (texts) Assert.Equal("导入：已接收 2 个文件，等待上传…；无法识别 notes.txt（已移至 import\\failed）", texts[0]);
                watcher.OnUploadCompleted();
                // A repeated upload notice does not repeat the message.
                watcher.OnUploadCompleted();
                lock (texts) Assert.Equal("导入数据已上传云端", texts.Last());
                lock (texts) Assert.Single(texts, "导入数据已上传云端");
            }
        }
    }
}
