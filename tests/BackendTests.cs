using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LotteryMonitor.Tests
{
    /// <summary>The backend jobs against the stand-in (stubs/backend.py): login, licence, cloud sync, usage events, deduction schemes.</summary>
    public sealed class BackendTests : IClassFixture<StubServer>
    {
        private readonly StubServer _stub;
        public BackendTests(StubServer stub) { _stub = stub; }

        private static AppSettings Settings(string root)
        {
            // Reads back the settings file that TestRoot wrote for this root, so each test gets
            // its own copy.
            return AppSettings.Load(File.ReadAllText(SettingsPath(root), Encoding.UTF8));
        }

        private static string SettingsPath(string root) { return Path.Combine(root, "config", "config", "settings.json"); }

        /// <summary>
        /// Pumps the message loop while waiting, because the forms under test finish their work
        /// through UI callbacks that can only run while messages are processed. After 15 s the test
        /// fails.
        /// </summary>
        private static void WaitFor(Func<bool> done, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < 15000, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static CloudSyncService NewService(string root, AppSettings settings, List<string> states)
        {
            var service = new CloudSyncService(root);
            var profile = ProfileConfig.LoadAll(File.ReadAllText(SettingsPath(root), Encoding.UTF8))[0];
            // The service gets fresh stores over the same root, so it sees whatever the test
            // writes to disk.
            service.Configure(() => settings, () => SettingsPath(root), () => profile, new DrawRecordDatabase(root),
                new BetRecordStore(root), new DynamicDecisionHistory(root), new DynamicRuntimeStore(root));
            // Status changes can arrive from a worker thread, so the list is guarded by the same
            // lock that Seen uses.
            service.StatusChanged += (state, text) => { lock (states) states.Add(text); };
            return service;
        }

        private static bool Seen(List<string> states, string text) { lock (states) return states.Contains(text); }

        [Fact]
        public void LoginForm_RegistersLogsInAndShowsTheServersMessageForAWrongPassword()
        {
            string root = TestRoot.Create(_stub.Port);
            var settings = Settings(root);
            var states = new List<string>();
            var service = NewService(root, settings, states);
            // A random name keeps runs against the shared stub from colliding with users
            // registered earlier.
            string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

            Func<string, string, LoginForm> open = (button, password) =>
            {
                var form = new LoginForm(service, settings, root);
                form.Show();
                FormDriver.Get<TextBox>(form, "_userBox").Text = user;
                FormDriver.Get<TextBox>(form, "_passBox").Text = password;
                // The button is found by its caption, so the test breaks if the Chinese captions
                // change.
                form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                return form;
            };

            // Registering leaves the form open with a hint; only a successful login closes it.
            using (var form = open("注册", "pw-1"))
                WaitFor(() => FormDriver.Get<Label>(form, "_hintLabel").Text == "注册成功，请登录；需后台激活后才能使用", "register");

            var login = open("登录", "pw-1");
            WaitFor(() => login.IsDisposed, "the login form to close");
            Assert.Equal(DialogResult.OK, login.DialogResult);
            Assert.Equal(user, settings.CloudUsername);
            var saved = AuthSession.Load(root);
            Assert.True(saved.IsLoggedIn && saved.SyncEnabled);
            Assert.Equal(user, saved.Username);

            // The sync cycle that login starts stops at the licence gate: nothing reaches the server.
            WaitFor(() => Seen(states, "云同步：未激活或已到期"), "the licence gate");
            // Because the licence gate stopped the cycle, no sync folder exists for this user on
            // the stub.
            Assert.False(Directory.Exists(Path.Combine(_stub.StateDir, "sync", user)));

            // A failed login shows the server's own message in the hint label.
            using (var form = open("登录", "wrong"))
                WaitFor(() => FormDriver.Get<Label>(form, "_hintLabel").Text == "用户名或密码错误", "the server's message");

            service.Logout();
            Assert.False(AuthSession.Load(root).IsLoggedIn);
        }

        [Fact]
        public void CloudSync_UploadsBehindTheLicenceGateAndAdvancesTheCursors()
        {
            string root = TestRoot.Create(_stub.Port);
            var settings = Settings(root);
            var states = new List<string>();
            var service = NewService(root, settings, states);
            var profile = ProfileConfig.LoadAll(File.ReadAllText(SettingsPath(root), Encoding.UTF8))[0];
            string user = "s" + Guid.NewGuid().ToString("N").Substring(0, 8), error;
            Assert.True(new CloudApiClient(CloudApiClient.ResolveApiBase(settings, root), null).Register(user, "pw", out error), error);
            Assert.True(service.TryLogin(user, "pw", out error), error);

            // The gate stays: with no allowed licence cached the cycle refuses to upload.
            WaitFor(() => Seen(states, "云同步：未激活或已到期"), "the licence gate");
            // The client id comes from the settings, the same id the licence cache is keyed by.
            Assert.False(LicenseService.IsAllowedOffline(root, UsageReporter.EnsureClientId(settings.UsageClientId)));

            var db = new DrawRecordDatabase(root);
            Action<string> addDraw = n => db.MergeAndSave(profile, new[] { new DrawRecord {
                DrawNumber = n, DrawTimeLocal = DateTime.Now, DrawTimeMs = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                Numbers = new List<string> { "3", "1", "2", "4", "5", "6", "7", "8", "9", "10" } } });
            foreach (string n in new[] { "202601010001", "202601010002", "202601010003" }) addDraw(n);
            string betPath = BetRecordStore.GetFilePath(root, "PK10JSC");
            File.WriteAllLines(betPath, new[] { "{\"draw\":\"202601010002\",\"pos\":1}", "{\"draw\":\"202601010003\",\"pos\":1}" });
            var history = new DynamicDecisionHistory(root);
            foreach (string code in new[] { "PK10JSC", "SSCJSC" })
                history.Append(new DynamicDecisionRecord { Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LotteryCode = code, DrawNumber = "202601010003" });
            new DynamicRuntimeStore(root).Save(new DynamicRuntimeSnapshot { LotteryCode = "PK10JSC", LastDraw = "202601010003" });

            // What runs after the gate, called as RunSyncCycle calls it.
            Func<bool> cycle = () =>
            {
                var client = new CloudApiClient(CloudApiClient.ResolveApiBase(settings, root), service.Session);
                string pingError;
                Assert.True(client.Ping(out pingError), pingError);
                var cursor = SyncCursor.Load(root);
                var args = new object[] { client, cursor, null };
                // SyncSettings reports whether it sent the settings.
                bool settingsSent = (bool)FormDriver.Call(service, "SyncSettings", args);
                foreach (string step in new[] { "SyncDraws", "SyncBetRecords", "SyncDecisions", "SyncRuntime" })
                    FormDriver.Call(service, step, client, cursor, "PK10JSC");
                cursor.Save(root);
                return settingsSent;
            };
            Assert.True(cycle());
            var saved = SyncCursor.Load(root);
            Assert.Equal("202601010003", saved.GetLastDraw("PK10JSC"));
            Assert.Equal(2, saved.GetBetRecordLine("PK10JSC"));
            Assert.Equal(2, saved.GetDecisionLine("PK10JSC"));
            Assert.NotEqual("", saved.GetRuntimeHash("PK10JSC"));
            // The stored settings hash is the filtered JSON itself. An unchanged settings file
            // therefore matches it and is not sent again, so the second cycle returns false.
            Assert.Equal(SettingsSyncFilter.BuildSyncJson(File.ReadAllText(SettingsPath(root), Encoding.UTF8)), saved.LastSettingsHash);

            // A second round sends only what is new.
            addDraw("202601010004");
            File.AppendAllText(betPath, "{\"draw\":\"202601010004\",\"pos\":2}\n");
            Assert.False(cycle());
            Assert.Equal("202601010004", SyncCursor.Load(root).GetLastDraw("PK10JSC"));
            string page = _stub.Get("/analysis?user=" + user);
            // Reads the "共 N" total that the stub's analysis page shows under each file heading.
            Func<string, string> count = name => Regex.Match(page, Regex.Escape(name) + "</h3><pre>共 (\\d+)").Groups[1].Value;
            Assert.Equal("4", count("draws_PK10JSC.json"));
            // There are 3 bet lines on the server: the two first written plus the one appended.
            Assert.Equal("3", count("bet-records_PK10JSC.jsonl"));
            Assert.Equal("1", count("decisions_PK10JSC.jsonl"));
            Assert.Contains("runtime_PK10JSC.json", page);
            Assert.Contains("settings.json", page);

            // More new draws than one upload takes (80): two rounds send them all, oldest first.
            for (int i = 5; i < 90; i++) addDraw("2026010100" + i.ToString("D2"));
            cycle();
            cycle();
            Assert.Equal("202601010089", SyncCursor.Load(root).GetLastDraw("PK10JSC"));
            page = _stub.Get("/analysis?user=" + user);
            Assert.Equal("89", count("draws_PK10JSC.json"));
        }

        [Fact]
        public void SettingsSyncFilter_DropsCredentialsAtEveryLevelAndKeepsEachValueWhole()
        {
            // Names contain escaped quotes, and credentials appear at the top level, inside an
            // object and inside array items.
            string settings = "{\n  \"selected_profile\": \"极速赛车 \\\"夜场\\\"\",\n  \"admin_password\": \"pw-7\",\n"
                + "  \"window\": {\"pane_sash_x\": 420, \"cookie\": \"sid=1\"},\n  \"function_query_tab_visible\": [true, false],\n"
                + "  \"profiles\": [\n    {\"name\": \"极速赛车 \\\"夜场\\\"\", \"cookie\": \"sid=2\", \"refresh_seconds\": 75},\n"
                + "    {\"name\": \"幸运飞艇\", \"refresh_seconds\": 0}\n  ]\n}";
            // Objects are compacted, but the array value keeps its original text, including the
            // space in "[true, false]". A zero value such as refresh_seconds 0 is kept.
            Assert.Equal("{\"selected_profile\":\"极速赛车 \\\"夜场\\\"\",\"window\":{\"pane_sash_x\":420},\"function_query_tab_visible\":[true, false],"
                + "\"profiles\":[{\"name\":\"极速赛车 \\\"夜场\\\"\",\"refresh_seconds\":75},{\"name\":\"幸运飞艇\",\"refresh_seconds\":0}]}",
                SettingsSyncFilter.BuildSyncJson(settings));
        }

        [Fact]
        public void LicenseService_ResolveAgainstTheStandInDeniesAndCachesTheDenial()
        {
            string root = TestRoot.Create(_stub.Port);
            var settings = Settings(root);
            string clientId = UsageReporter.EnsureClientId(settings.UsageClientId);
            // A null argument yields the id already returned for the settings value; a given id is
            // trimmed.
            Assert.Equal(clientId, UsageReporter.EnsureClientId(null));
            Assert.Equal("abc", UsageReporter.EnsureClientId(" abc "));
            string usageBase = MonitorConfigResolver.Resolve(root, settings);
            Assert.Equal(_stub.BaseUrl + "/api/usage", usageBase);

            var status = LicenseService.Resolve(root, usageBase, clientId, true);
            Assert.True(status.Required);
            Assert.False(status.Allowed);
            Assert.StartsWith("需要后台激活后才能使用", status.Reason);
            Assert.False(LicenseService.IsAllowedOffline(root, clientId));
            // With no server and offline mode, Resolve returns the same reason, so the earlier
            // denial was cached.
            Assert.Equal(status.Reason, LicenseService.Resolve(root, "", clientId, false).Reason);

            var activated = LicenseService.Activate(usageBase, clientId, "abcd-1234-efgh");
            // The stub rejects this code, and the failed activation leaves the offline state
            // denied.
            Assert.False(activated.Allowed);
            Assert.Equal("激活码无效或已过期", activated.Reason);
            Assert.False(LicenseService.IsAllowedOffline(root, clientId));
        }

        [Fact]
        public void DeductionSchemesClient_ParsesTheStandInsSummaryAndPrediction()
        {
            var settings = Settings(TestRoot.Create(_stub.Port));
            const string path = "/api/usage/deduction-schemes/summary?minutes=60";
            // The stub's counts may change between calls, so the client's result must match the
            // page fetched either before or after it.
            string before = _stub.Get(path);
            int[] counts;
            Assert.True(DeductionSchemesClient.TryFetchRoundMiss3Counts(settings, out counts));
            string after = _stub.Get(path);
            Func<string, bool> matches = raw => SmartNumberDeductionStats.SchemeNames.Select((name, i) =>
                raw.Contains("{\"name\":\"" + name + "\",\"round_miss_3\":" + counts[i] + ",")).All(x => x);
            Assert.True(matches(before) || matches(after));

            SmartNumberServerPrediction prediction;
            Assert.True(DeductionSchemesClient.TryFetchLatestPrediction(settings, "方1", out prediction));
            Assert.Matches("^\\d{12}$", prediction.DrawNumber);
            Assert.Equal(Enumerable.Range(1, 10), prediction.Positions.Select(p => p.Position));
            Assert.All(prediction.Positions, p =>
            {
                Assert.Equal(8, p.Balls.Distinct().Count());
                // The check covers every position of the prediction.
                Assert.Equal(1, p.CenterCodeIndex); // 方1 is the program's first pool window, 前1后6
            });
            Assert.True(DeductionSchemesClient.TryFetchLatestPrediction(settings, "连号查询", out prediction));
            // 连号查询 has no centre code, shown as -1.
            Assert.All(prediction.Positions, p => Assert.Equal(-1, p.CenterCodeIndex));
            // An unknown scheme name makes the fetch fail.
            Assert.False(DeductionSchemesClient.TryFetchLatestPrediction(settings, "方9", out prediction));
        }

        [Fact]
        public void UsageReporter_PostsEachEventToTheUsageLog()
        {
            var settings = Settings(TestRoot.Create(_stub.Port));
            string usageBase = MonitorConfigResolver.Resolve(null, settings);
            // A unique id lets the test find its own line in the stub's shared event log.
            string clientId = "test-" + Guid.NewGuid().ToString("N");
            Assert.False(new UsageReporter(usageBase, "", clientId, false).IsActive);
            // A reporter is active only when enabled and given a non-empty base URL.
            Assert.False(new UsageReporter("", "", clientId, true).IsActive);
            var reporter = new UsageReporter(usageBase, "", clientId, true);
            Assert.True(reporter.IsActive);

            reporter.Report("tab_change", "极速赛车", "PK10JSC", 3, "位置次数查询", "");
            string log = Path.Combine(_stub.StateDir, "usage_events.jsonl");
            // Report does not block, so the test waits for the line to reach the log.
            WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Any(l => l.Contains(clientId)), "the event");
            string line = File.ReadAllLines(log).First(l => l.Contains(clientId));
            Assert.Contains("\"event_type\": \"tab_change\"", line);
            Assert.Contains("\"tab_name\": \"位置次数查询\"", line);
            Assert.Contains("\"tab_index\": 3", line);
        }

        [Fact]
        public void SiteUrls_AreDerivedFromEachOtherAndNormalised()
        {
            // Surrounding spaces and the trailing slash are ignored, and the /api/usage suffix is
            // removed to get the website base.
            var settings = new AppSettings { UsageServerUrl = " http://h:8000/sub/api/usage/ ", WebsiteBaseUrl = "" };
            SiteConfigHelper.EnsureSiteUrls(settings);
            Assert.Equal("http://h:8000/sub", settings.WebsiteBaseUrl);
            settings = new AppSettings { WebsiteBaseUrl = "http://h/", UsageServerUrl = null };
            SiteConfigHelper.EnsureSiteUrls(settings);
            Assert.Equal("http://h/api/usage", settings.UsageServerUrl);
            Assert.Equal("http://h:1", SiteConfigHelper.DeriveWebsiteBaseFromServerUrl("http://h:1/report"));
            // Anything that is not http(s) yields an empty base.
            Assert.Equal("", SiteConfigHelper.DeriveWebsiteBaseFromServerUrl("ftp://h/x"));
            Assert.Equal("http://h/api/usage", MonitorConfigResolver.NormalizeUsageBaseUrl("http://h/api/"));
            // A URL pointing below /api/usage is cut back to the usage base.
            Assert.Equal("http://h/api/usage", MonitorConfigResolver.NormalizeUsageBaseUrl("http://h/api/usage/license"));
            Assert.Equal("", MonitorConfigResolver.NormalizeUsageBaseUrl(" "));
            Assert.Equal("", MonitorConfigResolver.Resolve("", new AppSettings()));
        }
    }
}
