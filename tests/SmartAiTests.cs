/*
 * Exercises SmartAiClient directly and the MainForm features built on it, with the StubServer
 * answering the chat-completion calls. The client tests cover the endpoint lookup, key validation
 * and predictions drawn from History. The form tests build a root with History() as the PK10JSC
 * database, drive the 智能AI tab, the 动态捕捉 AI ranking and the capture-only bar, and wait on status
 * text or private fields through Pump. The wait lets results from background work arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LotteryMonitor.Tests
{
    /// <summary>Smart AI against the chat-completion stand-in (stubs/ai.py): the client, tab 9, the 动态捕捉 AI rank and the client-B capture bar.</summary>
    public class SmartAiTests : IClassFixture<StubServer>
    {
        private const string Key = "sk-hmjc-test-0001";
        private readonly StubServer _stub;

        public SmartAiTests(StubServer stub) { _stub = stub; }

        /// <summary>60 PK10 draws, newest first; ball 7 sits at position 3 in every other draw.</summary>
        private static List<DrawRecord> History()
        {
            var list = new List<DrawRecord>();
            DateTime now = DateTime.Now;
            for (int i = 0; i < 60; i++)
            {
                // Since 7 and 10 share no factor, k*7 mod 10 covers every residue, so each draw is
                // a permutation of 1–10; i = 0 gives 1,8,5,2,9,6,3,10,7,4.
                var balls = Enumerable.Range(0, 10).Select(k => (i * 3 + k * 7) % 10 + 1).ToList();
                // For even i, ball 7 is swapped into index 2 (position 3); for i = 0, 7 moves from
                // index 8 and 5 takes its place.
                if (i % 2 == 0) { int at = balls.IndexOf(7); balls[at] = balls[2]; balls[2] = 7; }
                DateTime t = now.AddSeconds(-75 * i);
                // Draw numbers run from …0900 for the newest down to …0841.
                var r = new DrawRecord { DrawNumber = now.ToString("yyyyMMdd") + (900 - i).ToString("0000"), TimeText = t.ToString("HH:mm:ss"), DrawTimeLocal = t, DrawTimeMs = (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds };
                r.Numbers.AddRange(balls.Select(b => b.ToString()));
                list.Add(r);
            }
            return list;
        }

        private void LoadStubSettings()
        {
            // Builds a root pointing at the server and loads its settings into the static
            // AppSettings, which the client reads its endpoint from.
            string root = TestRoot.Create(_stub.Port);
            AppSettings.Load(File.ReadAllText(Path.Combine(root, "config", "config", "settings.json"), Encoding.UTF8));
        }

        /// <summary>
        /// A cell may hold more than one line; the ball is the integer on its first line.
        /// </summary>
        private static int Ball(string cell) { return int.Parse(cell.Split('\r', '\n')[0]); }

        [Fact]
        public void ClientValidatesKeysAndPredictsFromTheHistoryThroughTheConfiguredUrl()
        {
            // Empty settings give the built-in endpoint; after LoadStubSettings, the configured
            // address on the server port replaces it.
            AppSettings.Load("{}");
            Assert.Equal("https://open.bigmodel.cn/api/paas/v4/chat/completions", SmartAiClient.ResolveApiUrl("智谱"));
            LoadStubSettings();
            Assert.Equal("http://127.0.0.1:" + _stub.Port + "/v1/chat/completions", SmartAiClient.ResolveApiUrl("智谱"));

            Assert.True(SmartAiClient.ValidateApiKey(Key, "deepseek", "deepseek-v4-flash").Ok);
            // The server rejects keys it does not know, and its error text reaches the result.
            SmartAiValidateResult bad = SmartAiClient.ValidateApiKey("sk-unknown", "deepseek", "deepseek-v4-flash");
            Assert.False(bad.Ok);
            Assert.Contains("invalid api key", bad.Error);

            List<DrawRecord> history = History();
            // Position 3 is where History puts ball 7 in every other draw; the answer must rank 7
            // first and still list ten distinct balls.
            SmartAiPredictResult p = SmartAiClient.Predict(Key, "deepseek", "deepseek-v4-flash", 3, 40, history, "PK10JSC");
            Assert.True(p.Ok, p.Error);
            Assert.False(p.LocalFallback);
            Assert.Equal(7, Ball(p.GridCells[0]));
            Assert.Equal(10, p.GridCells.Select(Ball).Distinct().Count());

            // Per-ball prediction for ball 7, with the simultaneous strategy.
            SmartAiPredictResult n = SmartAiClient.PredictNumber(Key, "deepseek", "deepseek-v4-flash", 7, 40, history, "PK10JSC", SmartAiClient.NumberStrategySimultaneous);
            Assert.True(n.Ok, n.Error);
            Assert.Equal(10, n.GridCells.Select(Ball).Distinct().Count());

            // A rejected key must fail Predict with the server's error, not succeed.
            SmartAiPredictResult refused = SmartAiClient.Predict("sk-unknown", "deepseek", "deepseek-v4-flash", 3, 40, history, "PK10JSC");
            Assert.False(refused.Ok);
            Assert.Contains("invalid api key", refused.Error);
        }

        [Fact]
        public void StartOnTabNineFillsRowsBehindTheGate()
        {
            using (MainForm form = OpenForm("smart_ai_api_key", "\"" + Key + "\""))
            {
                var section = FormDriver.Get<StatsSectionUi>(form, "_positionSection");
                // Tab 9 is 智能AI.
                FormDriver.Call(form, "ApplyFunctionQueryTabIndex", section, 9);
                FormDriver.Call(form, "StartSmartAiPredict");
                Pump(() => Status(form).StartsWith("智能AI下期号码推演完成"), "status: " + Status(form));

                var cache = FormDriver.Get<Dictionary<string, SmartAiPredictResult>>(form, "_smartAiCache");
                var records = (List<DrawRecord>)FormDriver.Call(form, "GetStatsQueryRecords");
                foreach (StatsRowUi row in BottomRows(section))
                {
                    // Slot 3 receives the out cache key, copied back into the array by the
                    // reflective call.
                    var args = new object[] { row, "PK10JSC", records, null };
                    Assert.True((bool)FormDriver.Call(form, "TryGetSmartAiRowCacheKey", args));
                    SmartAiPredictResult cached = cache[(string)args[3]];
                    Assert.True(cached.Ok && !cached.LocalFallback, cached.Error);
                    // The prediction is cached, but the row still shows "--" until its refresh is
                    // called directly.
                    Assert.Equal("--", row.Grid.Rows[row.RowIndex].Cells[0].Value);
                    FormDriver.Call(form, "RefreshSmartAiRowsForCacheKey", (string)args[3]);
                    Assert.Equal(cached.GridCells[0], row.Grid.Rows[row.RowIndex].Cells[0].Value);
                }
                FormDriver.Close(form);
            }
        }

        [Fact]
        public void AiRankOnDynamicTabWritesEachPositionsCodes()
        {
            using (MainForm form = OpenForm("smart_ai_api_key", "\"" + Key + "\""))
            {
                var section = FormDriver.Get<StatsSectionUi>(form, "_positionSection");
                // Tab 13 is 动态捕捉.
                FormDriver.Call(form, "ApplyFunctionQueryTabIndex", section, 13);
                section.DynamicAiControlAllBox.Checked = true; // AI每期微调8码: the codes go into the rows
                FormDriver.Settle(); // the rank the box starts
                // Cleared so the wait below only ends on a result from this ranking.
                FormDriver.Set(form, "_dynamicLastAiRankResult", null);
                FormDriver.Call(form, "StartDynamicAiSchemeRank", false, false);
                Pump(() => FormDriver.Get<object>(form, "_dynamicLastAiRankResult") != null, "no rank result");

                var result = FormDriver.Get<SmartAiDynamicRankResult>(form, "_dynamicLastAiRankResult");
                // 方案竞技场 is on by default: an arena synthesis, whose items carry the "pick" its prompt asks for
                Assert.True((bool)FormDriver.Call(form, "GetDynamicArenaEnabled"));
                Assert.True(result.UsedAi, result.Error);
                Assert.Equal(10, result.PositionCodes.Count);
                var applied = FormDriver.Get<Dictionary<int, string>>(form, "_dynamicAiPositionCodes");
                foreach (StatsRowUi row in BottomRows(section))
                {
                    // PositionCodes is keyed by position 1–10, hence RowIndex + 1.
                    string codes = result.PositionCodes[row.RowIndex + 1];
                    // Each position gets eight distinct codes, and the same string reaches the
                    // applied map and the row's hidden-number box.
                    Assert.Equal(8, codes.Distinct().Count());
                    Assert.Equal(codes, applied[row.RowIndex + 1]);
                    Assert.Equal(codes, row.HiddenNumbersBox.Text);
                }
                // on screen the 10th row's position box reads "0"; its codes are those of 第10名
                var tenth = new StatsRowUi { Mode = StatsRowMode.Function, RowIndex = 9, PositionBox = new TextBox { Text = "0" } };
                Assert.Equal(10, (int)FormDriver.Call(form, "ResolveDynamicRowPosition", tenth, "PK10JSC"));

                // an answer that leaves positions out keeps the codes it gives
                var one = (SmartAiDynamicRankResult)FormDriver.Call(typeof(SmartAiClient), "ParseDynamicSchemeRankResponse",
                    "{\"reason\":\"r\",\"predictions\":[{\"pos\":2,\"codes\":\"12345678\",\"pick\":\"融合\"}]}", new SmartAiDynamicRankResult(), new int[8], new[] { 0, 1, 2 });
                Assert.True(one.UsedAi, one.Error);
                Assert.Equal("12345678", one.PositionCodes[2]);

                // a result that comes back after a new cycle began is ignored, and the rank button is usable again
                FormDriver.Call(form, "StartDynamicAiSchemeRank", false, false);
                // While ranking runs, the rank button is disabled.
                Assert.False(section.DynamicAiRankBtn.Enabled);
                // Bumping the epoch marks the running ranking as stale, like a new cycle starting.
                FormDriver.Set(form, "_dynamicAiRankEpoch", FormDriver.Get<int>(form, "_dynamicAiRankEpoch") + 1);
                Pump(() => !FormDriver.Get<bool>(form, "_dynamicAiRanking"), "rank not finished");
                // The stale result is dropped: the previous result object stays in place.
                Assert.Same(result, FormDriver.Get<SmartAiDynamicRankResult>(form, "_dynamicLastAiRankResult"));
                Assert.True(section.DynamicAiRankBtn.Enabled);
                FormDriver.Close(form);
            }
        }

        [Fact]
        public void CaptureOnlyBarStartsARoundWhoseCodesShowInThePositionPanel()
        {
            using (MainForm form = OpenForm("ui_dynamic_capture_only", "true"))
            {
                var start = FormDriver.Get<Button>(form, "_aiCaptureOnlyStartStopBtn");
                FormDriver.Raise(start, "OnClick");
                // Starting before any key has been verified only sets this status.
                Assert.Equal("请先填写并验证AI密钥", Status(form));

                FormDriver.Call(form, "BeginAiCaptureOnlyKeyValidation", "sk-unknown");
                Pump(() => Status(form).StartsWith("AI密钥验证失败"), "status: " + Status(form));
                FormDriver.Call(form, "BeginAiCaptureOnlyKeyValidation", Key);
                // The verified flag is set asynchronously, so the test waits for it.
                Pump(() => FormDriver.Get<bool>(form, "_smartAiKeyVerified"), "key not verified");
                Assert.Equal(Key, (FormDriver.Get<TextBox>(form, "_aiCaptureOnlyKeyBox")).Text);

                FormDriver.Raise(start, "OnClick");
                Assert.Equal("停止", start.Text);
                var balls = new List<int>[10];
                // Waits until every position 1–10 has predicted balls; args[1] receives the out
                // list.
                Pump(() => Enumerable.Range(1, 10).All(p =>
                {
                    var args = new object[] { p, null };
                    bool ok = (bool)FormDriver.Call(form, "TryGetAiCaptureOnlyPredictBalls", args);
                    balls[p - 1] = (List<int>)args[1];
                    return ok;
                }), "round not finished");

                // rows are refreshed through the licence gate; reach them from behind it, as UpdateStatsRow does when allowed
                var section = FormDriver.Get<StatsSectionUi>(form, "_positionSection");
                var records = (List<DrawRecord>)FormDriver.Call(form, "GetStatsQueryRecords");
                foreach (StatsRowUi row in BottomRows(section))
                    FormDriver.Call(form, "UpdateSmartNumberStatsRow", row, row.Grid, records, "PK10JSC");
                var labels = FormDriver.Get<Label[]>(form, "_aiCaptureOnlyPosValueLabels");
                for (int i = 0; i < 10; i++)
                    Assert.Equal(string.Concat(balls[i].Take(8).Select(b => b % 10)), labels[i].Text);

                FormDriver.Raise(start, "OnClick");
                Assert.Equal("开始", start.Text);
                FormDriver.Close(form);
            }
        }

        /// <summary>MainForm on a fresh app root (settings pointed at the stand-in, 60 draws in data/PK10JSC.db), loaded without being shown; close it with FormDriver.Close.</summary>
        private MainForm OpenForm(params string[] settings)
        {
            string root = TestRoot.CreateAppRoot(_stub.Port, settings);
            // The data directory must exist before the draw database is written.
            Directory.CreateDirectory(AppDataStore.GetDataDirectory(root));
            File.WriteAllText(AppDataStore.DrawDbPath(root, "PK10JSC"),
                RecordParser.BuildDbJson(new ProfileConfig { Name = "极速赛车", LotteryCode = "PK10JSC" }, History(), false), new UTF8Encoding(false));
            var form = new MainForm();
            // Reading Handle creates the window so that OnLoad and later invokes work without
            // showing the form.
            IntPtr handle = form.Handle;
            FormDriver.Call(form, "OnLoad", EventArgs.Empty);
            // the load starts workers (list-sticky pick, …) whose late results would refresh the rows through the licence gate
            FormDriver.Settle();
            return form;
        }

        private static IEnumerable<StatsRowUi> BottomRows(StatsSectionUi section)
        {
            // ToList fixes the order by RowIndex before callers iterate.
            return section.Rows.Where(r => r.Mode == StatsRowMode.Function && r.Grid == section.SecondGrid).OrderBy(r => r.RowIndex).ToList();
        }

        private static string Status(MainForm form)
        {
            // ?? "" lets callers use StartsWith before any status has been set.
            return FormDriver.Get<ToolStripStatusLabel>(form, "_statusLabel").Text ?? "";
        }

        private static void Pump(Func<bool> done, string what)
        {
            Assert.True(FormDriver.PumpUntil(done), "timed out: " + what);
        }
    }
}
