/*
 * Integration tests that run a real MainForm, created but not shown, against the shared StubServer
 * fixture, using an app root that TestRoot.CreateAppRoot writes with the source port. FormDriver
 * calls the form's private LoadSettings, RefreshData and list methods by reflection. ForcedRefresh
 * starts a forced sync and pumps the UI thread until the status label stops reporting one in
 * progress. Each test then checks that status text and the draw database the refresh wrote. Every
 * form is closed through FormDriver.Close, so its workers have ended before the next test runs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LotteryMonitor.Tests
{
    /// <summary>Draw sync (刷新) through MainForm.RefreshData against the draw stand-in, its api68 fallback and the 429 back-off.</summary>
    public sealed class DrawSyncTests : IClassFixture<StubServer>
    {
        /// <summary>
        /// One StubServer instance is shared by every test in this class through IClassFixture.
        /// </summary>
        private readonly StubServer _stub;

        public DrawSyncTests(StubServer stub)
        {
            _stub = stub;
        }

        private static string Status(MainForm form)
        {
            // The private status label is where a refresh reports its outcome.
            return FormDriver.Get<ToolStripStatusLabel>(form, "_statusLabel").Text;
        }

        /// <summary>Loads the settings as the Load handler does, presses 刷新 and waits for the worker's result on the UI thread.</summary>
        private static string ForcedRefresh(MainForm form)
        {
            // Reading Handle creates the window handle, so results the worker posts can reach the
            // UI thread without the form being shown.
            IntPtr handle = form.Handle;
            FormDriver.Call(form, "LoadSettings");
            FormDriver.Call(form, "RefreshData", true);
            var watch = Stopwatch.StartNew();
            // DoEvents lets the worker's posted result run, and the loop gives up after 30 s.
            while (Status(form).Contains("正在同步") && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // On timeout the in-progress status is returned, and the caller's assertion fails on
            // it.
            return Status(form);
        }

        [Fact]
        public void RefreshMergesTheSitesNewDrawIntoTheDatabase()
        {
            // the local database already holds the two draws before the newest one (an older gap would make the
            // dynamic progression catch up on every draw in between, which takes minutes)
            var draws = Regex.Matches(_stub.Get("/v5/lottery/history?code=PK10JSC&size=3"), "\"issue\":\"(\\d+)\".*?\"opencode\":\"([^\"]+)\"")
                .Cast<Match>().Select(m => new DrawRecord
                {
                    DrawNumber = m.Groups[1].Value,
                    Numbers = m.Groups[2].Value.Split(',').ToList()
                }).ToList();
            // The settings written here point the site at the stub's port.
            string root = TestRoot.CreateAppRoot(_stub.Port);
            // Every draw except the newest, draws[0], is seeded, so the refresh must be the one
            // that adds it.
            new DrawRecordDatabase(root).MergeAndSave(new ProfileConfig { LotteryCode = "PK10JSC" }, draws.Skip(1));
            using (var form = new MainForm())
            {
                string status = ForcedRefresh(form);
                // The status must name the stub's host and port as the source.
                Assert.StartsWith("极速赛车 已从127.0.0.1:" + _stub.Port + "同步：总共 ", status);
                var records = new DrawRecordDatabase(root).Load("PK10JSC");
                Assert.Equal(draws[0].Numbers, records.Single(r => r.DrawNumber == draws[0].DrawNumber).Numbers);
                Assert.True(records.Count > 100, "full mode fetches the session so far");
                FormDriver.Close(form);
            }
        }

        [Fact]
        public void SiteDownFallsBackToTheApi68Source()
        {
            // The domain is overridden to loopback port 1, where nothing listens, so the site
            // fetch fails and the refresh falls back to api68.
            string root = TestRoot.CreateAppRoot(_stub.Port, "domain", "\"127.0.0.1:1\"");
            using (var form = new MainForm())
            {
                string status = ForcedRefresh(form);
                Assert.StartsWith("极速赛车 已从api68备用同步：总共 ", status);
                var records = new DrawRecordDatabase(root).Load("PK10JSC");
                Assert.NotEmpty(records);
                // Sorting makes the check order-free: each record must hold exactly the numbers 1
                // to 10.
                Assert.All(records, r => Assert.Equal("1,2,3,4,5,6,7,8,9,10", string.Join(",", r.Numbers.Select(int.Parse).OrderBy(n => n))));
                FormDriver.Close(form);
            }
        }

        [Fact]
        public void ListsLeaveOutRecordsWithoutANumericDrawNumber()
        {
            DateTime now = DateTime.Now;
            // Four draw numbers: one valid, one empty, one null and one containing a letter.
            var records = new[] { "202612110005", "", null, "2026121100x4" }.Select(n => new DrawRecord { DrawNumber = n, DrawTimeLocal = now, TimeText = now.ToString("HH:mm:ss") }).ToList();
            Assert.Equal(new[] { "202612110005" }, DailyStats.GetListRecords(records).Select(r => r.DrawNumber));
            Assert.Equal(new[] { "202612110005" }, DailyStats.GetStatsSourceRecords(records).Select(r => r.DrawNumber));
            // The period comes from the trailing digits of the only valid number, so 202612110005
            // gives 5.
            Assert.Equal(5, DailyStats.GetLatestPeriodNumber(records));
            TestRoot.CreateAppRoot(_stub.Port);
            using (var form = new MainForm())
            {
                // Records set into the form are filtered again when GetStatsQueryRecords reads
                // them back.
                FormDriver.Call(form, "SetAllDrawRecords", records);
                Assert.Equal(new[] { "202612110005" }, ((System.Collections.Generic.List<DrawRecord>)FormDriver.Call(form, "GetStatsQueryRecords")).Select(r => r.DrawNumber));
                FormDriver.Close(form);
            }
        }

        [Fact]
        public void Http429FromTheSourcesMakesTheNextRefreshBackOff()
        {
            // Binding port 0 lets the OS pick a free port, which is then released for the
            // HttpListener.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            int hits = 0;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // This background thread answers every request with 429 and counts it; GetContext
                // throws once the listener is disposed, which ends the loop.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext ctx = listener.GetContext();
                            Interlocked.Increment(ref hits);
                            ctx.Response.StatusCode = 429;
                            ctx.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                TestRoot.CreateAppRoot(port);
                using (var form = new MainForm())
                {
                    Assert.Contains("429", ForcedRefresh(form));
                    // A non-forced refresh straight afterwards must report a back-off of 61 to 120
                    // seconds.
                    FormDriver.Call(form, "RefreshData", false);
                    Match wait = Regex.Match(Status(form), "退避中\\((\\d+)秒，防封IP\\)");
                    Assert.True(wait.Success, Status(form));
                    Assert.InRange(int.Parse(wait.Groups[1].Value), 61, 120);
                    // hits is read after both refreshes, so the count of 2 fixes the total number
                    // of requests the sources received.
                    Assert.Equal(2, hits);
                    FormDriver.Close(form);
                }
            }
        }
    }
}
