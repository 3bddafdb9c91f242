/*
 * Drives the real MainForm end to end: each test builds a fresh app root with TestRoot, pointed at
 * the StubServer port, and may add local draw databases or a saved dynamic snapshot. It then opens
 * the form through FormDriver, works controls or private members by name, closes it, and reads the
 * settings and state files left on disk. Tests that must see only local draws rewrite the
 * draw-source addresses to port 1, so the engine works from data/<code>.db alone. Reflection calls
 * such as "UpdateDynamicNumberStatsRow" rely on those private names and argument orders.
 */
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
    /// <summary>The program's own MainForm, shown under Xvfb with the shipped settings pointed at the stand-in; the cloud login prompt is answered with 取消 as a user would.</summary>
    public sealed class MainFormTests : IClassFixture<StubServer>
    {
        /// <summary>
        /// Function tab captions in button order; the index here matches the tab indices used
        /// below, e.g. 4 近期号码查询, 12 基线对照, 13 动态捕捉 and 14 智能监控, which is the one false flag expected
        /// in function_query_tab_visible.
        /// </summary>
        private static readonly string[] TabNames =
        {
            "号码查询", "位置查询", "号码次数查询", "位置次数查询", "近期号码查询", "连号查询", "追号查询", "位置动态",
            "自动切换", "智能AI", "位追切换", "AI数据", "基线对照", "动态捕捉", "智能监控", "智能号码"
        };
        /// <summary>
        /// Shared by every test in the class; its Port is written into each app root's settings.
        /// </summary>
        private readonly StubServer _stub;

        public MainFormTests(StubServer stub) { _stub = stub; }

        [Fact]
        public void StartsWithToolbarTabsAndTheLocalDrawsAndSavesOnClose()
        {
            // a 玩法 name and an AI key (智谱-style) that begin with a digit
            string root = TestRoot.CreateAppRoot(_stub.Port, "selected_profile", "\"5分赛车\"", "name", "\"5分赛车\"", "smart_ai_api_key", "\"3f9c0e7a.Zh1puKey\"");
            // The draws keep the default code PK10JSC but carry the 玩法 name 5分赛车, so the list can
            // only fill if the profile matches by code.
            string newest = WriteLocalDraws(root, "5分赛车");
            using (MainForm form = new MainForm())
            {
                FormDriver.Show(form, null);
                // Snapshot of the visible controls after showing; the toolbar and tab assertions
                // below all search this list.
                var visible = FormDriver.All(form).Where(c => c.Visible).ToList();
                foreach (string text in new[] { "刷新", "设置", "输出", "规则" })
                    Assert.Contains(visible, c => c is Button && c.Text == text);
                Assert.Contains(visible, c => c is Button && (c.Text == "显示" || c.Text == "隐藏"));
                Assert.Contains(visible, c => c is Label && c.Text == "玩法");
                Assert.Contains(visible, c => c is Label && c.Text == "码");
                foreach (string name in TabNames)
                    Assert.Contains(visible, c => c is Button && c.Text == name);

                // Single throws if no ListView, or more than one, has a 赛道 column, so this also
                // pins down that the draw list is unique.
                ListView list = visible.OfType<ListView>().Single(l => l.Columns.Cast<ColumnHeader>().Any(h => h.Text == "赛道"));
                // The draw list fills after loading, so messages are pumped until the newest local
                // draw appears or PumpUntil times out.
                Assert.True(FormDriver.PumpUntil(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == newest)), "draw list lacks " + newest);

                // Closing writes settings.json and stats_inputs.json, which are checked after the
                // form is disposed.
                FormDriver.Close(form);
            }
            Assert.True(File.Exists(Path.Combine(root, "config", "config", "stats_inputs.json")));
            string json = File.ReadAllText(Path.Combine(root, "config", "config", "settings.json"), Encoding.UTF8);
            Assert.Contains("\"window_geometry\"", json);
            // The match is textual, so it depends on the writer's "key": value spacing.
            Assert.Contains("\"selected_profile\": \"5分赛车\"", json);
            Assert.Contains("\"smart_ai_api_key\": \"3f9c0e7a.Zh1puKey\"", json);
        }

        [Fact]
        public void SettingsDialogOkWritesSettingsJsonAndHidesTheTab()
        {
            string root = TestRoot.CreateAppRoot(_stub.Port);
            using (MainForm form = new MainForm())
            {
                // The handler sees every dialog the form opens; anything that is not the visible
                // 设置 dialog is left alone.
                FormDriver.Show(form, delegate(Form dlg)
                {
                    if (dlg.Text != "设置" || !dlg.Visible) return;
                    // The admin password box is the only masked TextBox in the dialog.
                    dlg.Controls.OfType<TextBox>().Single(t => t.UseSystemPasswordChar).Text = "pw-7";
                    // The dialog's single NumericUpDown is the refresh interval, written below as
                    // refresh_seconds inside the 极速赛车 profile.
                    dlg.Controls.OfType<NumericUpDown>().Single().Value = 90;
                    // FormDriver.All walks nested containers, because this CheckBox is not a
                    // direct child of the dialog.
                    FormDriver.All(dlg).OfType<CheckBox>().Single(c => c.Text == "智能监控").Checked = false;
                    dlg.Controls.OfType<Button>().Single(b => b.Text == "确定").PerformClick();
                });
                // The dialog runs and is confirmed inside this click, so settings.json is already
                // written when the next line reads it.
                FormDriver.All(form).OfType<Button>().Single(b => b.Text == "设置").PerformClick();

                string json = File.ReadAllText(Path.Combine(root, "config", "config", "settings.json"), Encoding.UTF8);
                Assert.Contains("\"admin_password\": \"pw-7\"", json);
                // [^}]* keeps the match inside the same JSON object as the profile name, so a
                // refresh_seconds from another object cannot satisfy it.
                Assert.Matches("\"name\": \"极速赛车\"[^}]*\"refresh_seconds\": 90", json);
                // Sixteen flags in TabNames order; only index 14, 智能监控, was unchecked.
                Assert.Contains("\"function_query_tab_visible\": [true, true, true, true, true, true, true, true, true, true, true, true, true, true, false, true]", json);
                Assert.DoesNotContain(FormDriver.All(form), c => c.Visible && c is Button && c.Text == "智能监控");
                FormDriver.Close(form);
            }
        }

        [Fact]
        public void MultiOpenStartsTheClientExeFoundBesideWhenHmjcExeIsMissing()
        {
            TestRoot.CreateAppRoot(_stub.Port);
            // started is a marker file that the script creates when it runs.
            string dir = TestRoot.NewTempDir("multi"), started = Path.Combine(dir, "started");
            string exe = Path.Combine(dir, "app_release.exe"); // the fallback client: a script that leaves a mark when started
            // A shell script in place of the client; chmod makes it executable so Process start
            // can run it.
            File.WriteAllText(exe, "#!/bin/sh\ntouch \"" + started + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            var dialogs = new List<string>();
            using (MainForm form = new MainForm())
            {
                // Any dialog is recorded by its controls' texts and closed so it cannot block; an
                // empty list later shows no message box was raised.
                FormDriver.Show(form, delegate(Form dlg) { dialogs.Add(string.Join(" ", FormDriver.All(dlg).Select(c => c.Text))); dlg.Close(); });
                // _rootDir is pointed at the temp directory, which holds app_release.exe but no
                // hmjc.exe, and is restored before close so settings still save to the real root.
                string root = FormDriver.Get<string>(form, "_rootDir");
                FormDriver.Set(form, "_rootDir", dir);
                FormDriver.Call(form, "LaunchAnotherClientInstance", (object)null);
                FormDriver.Set(form, "_rootDir", root);
                Assert.Empty(dialogs);
                // The script runs in its own process, so the test waits for its marker file
                // instead of checking at once.
                Assert.True(FormDriver.PumpUntil(() => File.Exists(started)), "app_release.exe was not started");
                FormDriver.Close(form);
            }
        }

        [Fact]
        public void RestartOnTheDynamicTabKeepsTheSavedKeyOptionsAndState()
        {
            string newest;
            // The saved snapshot has already judged the newest local draw, so starting the form
            // must find nothing new and leave order 5/2/7 and cycle 4 untouched.
            string root = RootWithSavedDynamicState(out newest, "smart_ai_api_key", "\"sk-saved\"", "dynamic_continue_on_hit", "false",
                "dynamic_list_scheme_stick_enabled", "false");
            string config = Path.Combine(root, "config", "config");
            // __combo_index__ 13 is the 动态捕捉 position in TabNames, so the form starts on that tab.
            File.WriteAllText(Path.Combine(config, "stats_inputs.json"), "{\"profiles\":{\"极速赛车\":{\"fields\":{\"__combo_index__\":\"13\"}}}}", Encoding.UTF8);
            using (MainForm form = new MainForm())
            {
                FormDriver.Show(form, null);
                AssertSavedDynamicStateKept(root, newest);
                FormDriver.Close(form);
            }
            // After close, the key and the false option from the replacements must survive the
            // save.
            string json = File.ReadAllText(Path.Combine(config, "settings.json"), Encoding.UTF8);
            Assert.Contains("\"smart_ai_api_key\": \"sk-saved\"", json);
            Assert.Contains("\"dynamic_continue_on_hit\": false", json);
        }

        [Fact]
        public void RestartOnAnotherTabKeepsTheDynamicStateAndRuleOptions()
        {
            string newest;
            string root = RootWithSavedDynamicState(out newest, "dynamic_continue_on_hit", "true", "dynamic_list_scheme_stick_enabled", "false",
                "dynamic_scheme_eval_periods", "12", "dynamic_scheme_run_periods", "7");
            // A second 玩法, LUCKYSB, with draws numbered down from 8010 and no saved dynamic state.
            string newestLucky = WriteLocalDraws(root, "幸运飞艇", "LUCKYSB", 8010);
            using (MainForm form = new MainForm())
            {
                FormDriver.Show(form, null);
                AssertSavedDynamicStateKept(root, newest);
                // a 玩法 without saved state starts as a first run: only its newest draw is judged
                FormDriver.Get<ComboBox>(form, "_profileCombo").SelectedIndex = 1;
                FormDriver.Settle();
                string bets = BetRecordStore.GetFilePath(root, "LUCKYSB");
                // The bet file may not exist; if it does, every line must name the newest LUCKYSB
                // draw, meaning only that one draw was judged.
                Assert.All(File.Exists(bets) ? File.ReadAllLines(bets, Encoding.UTF8) : new string[0], line => Assert.Contains(newestLucky, line));
                FormDriver.Close(form);
            }
            string json = File.ReadAllText(Path.Combine(root, "config", "config", "settings.json"), Encoding.UTF8);
            // The four rule options must be written back exactly as they were loaded.
            foreach (string option in new[] { "\"dynamic_continue_on_hit\": true", "\"dynamic_list_scheme_stick_enabled\": false", "\"dynamic_scheme_eval_periods\": 12", "\"dynamic_scheme_run_periods\": 7" })
                Assert.Contains(option, json);
        }

        /// <summary>An app root whose draw sources point at a closed port, so that the engine sees only the local draws.</summary>
        private string RootWithOnlyLocalDraws(out string newest, params string[] replacements)
        {
            string root = TestRoot.CreateAppRoot(_stub.Port, replacements);
            string settings = Path.Combine(root, "config", "config", "settings.json");
            // Both the domain field and the api68 URL are moved from the server port to port 1, so
            // every remote draw request fails.
            File.WriteAllText(settings, File.ReadAllText(settings, Encoding.UTF8).Replace("\"domain\": \"127.0.0.1:" + _stub.Port, "\"domain\": \"127.0.0.1:1")
                .Replace("127.0.0.1:" + _stub.Port + "/api68", "127.0.0.1:1/api68"), Encoding.UTF8);
            newest = WriteLocalDraws(root);
            return root;
        }

        /// <summary>As <see cref="RootWithOnlyLocalDraws"/>, with a saved dynamic state (order 5/2/7, cycle 4) that has judged the newest local draw.</summary>
        private string RootWithSavedDynamicState(out string newest, params string[] replacements)
        {
            string root = RootWithOnlyLocalDraws(out newest, replacements);
            // Stored under PK10JSC, the code WriteLocalDraws uses by default.
            new DynamicRuntimeStore(root).Save(new DynamicRuntimeSnapshot { LotteryCode = "PK10JSC", SchemeOrder = new[] { 5, 2, 7 }, CycleCount = 4, LastDraw = newest });
            return root;
        }

        private static void AssertSavedDynamicStateKept(string root, string newest)
        {
            // Loaded by lottery code, the same key that RootWithSavedDynamicState saves under.
            DynamicRuntimeSnapshot kept = new DynamicRuntimeStore(root).Load("PK10JSC");
            Assert.Equal(new[] { 5, 2, 7 }, kept.SchemeOrder);
            Assert.Equal(4, kept.CycleCount);
            Assert.Equal(newest, kept.LastDraw);
        }

        [Fact]
        public void TenthRowReadsItsPositionBoxZeroAsPositionTen()
        {
            string newest;
            RootWithOnlyLocalDraws(out newest, "dynamic_list_scheme_stick_enabled", "false");
            using (MainForm form = new MainForm())
            {
                FormDriver.Show(form, null);
                // The records the stats rows are computed from, passed into each updater below.
                var records = (List<DrawRecord>)FormDriver.Call(form, "GetStatsQueryRecords");
                // Row index 9 is the tenth row of the bottom grid, whose position box shows "0".
                StatsRowUi tenth = OutputWindowDriver.BottomRow(form, 9);
                // what the row shows with its box at "0" (as shown) equals what it shows for "10"
                Func<string, string, object[], string> shown = delegate(string box, string update, object[] args)
                {
                    tenth.PositionBox.Text = box;
                    FormDriver.Call(form, update, args);
                    return string.Join(" ", Enumerable.Range(0, 10).Select(c => (string)tenth.Grid.Rows[9].Cells[c].Value)) + " | " + tenth.HiddenNumbersBox.Text;
                };
                // Tab index to updater name; the tab 4 updater takes no records argument, hence
                // the two argument shapes below.
                var cases = new Dictionary<int, string> { { 13, "UpdateDynamicNumberStatsRow" }, { 12, "UpdateBaselineStatsRow" }, { 4, "UpdateRecentStatsRow" } };
                foreach (var tab in cases)
                {
                    OutputWindowDriver.SelectTab(form, tab.Key);
                    Assert.True(tenth.PositionBox.Visible);
                    Assert.Equal("0", tenth.PositionBox.Text);
                    object[] args = tab.Key == 4 ? new object[] { tenth, tenth.Grid, "PK10JSC" } : new object[] { tenth, tenth.Grid, records, "PK10JSC" };
                    // Output for "10" must equal output for "0"; the "10" run goes first, so the
                    // box is back at "0" afterwards.
                    Assert.Equal(shown("10", tab.Value, args), shown("0", tab.Value, args));
                }
                FormDriver.Close(form);
            }
        }

        [Fact]
        public void DynamicRowOfTheZeroBasedLotteryShowsBallZero()
        {
            using (MainForm main = OutputWindowDriver.Start(_stub.Port))
            {
                // 极速时时彩 balls are 0–9: every window round 第1名's 9 holds ball 0, which is a number, not an empty "--" cell
                OutputWindowDriver.SelectTab(main, 13);
                StatsRowUi first = OutputWindowDriver.BottomRow(main, 0);
                // A single 极速时时彩 draw; its balls run 0–9, unlike PK10's 1–10.
                var draws = new List<DrawRecord> { new DrawRecord { DrawNumber = "202612110001", Numbers = { "9", "1", "2", "3", "4" } } };
                FormDriver.Call(main, "UpdateDynamicNumberStatsRow", first, first.Grid, draws, "SSCJSC");
                string[] cells = Enumerable.Range(0, 10).Select(c => (string)first.Grid.Rows[0].Cells[c].Value).ToArray();
                // Sorted cells must equal "0".."9", so any "--" cell, or a missing 0, fails the
                // comparison.
                Assert.Equal(Enumerable.Range(0, 10).Select(b => b.ToString()).OrderBy(b => b), cells.OrderBy(b => b));
                FormDriver.Close(main);
            }
        }

        [Fact]
        public void StatsGridsStartBelowTheirHeadersAndSmartNumberSyncsReleaseWhatTheyReplace()
        {
            using (MainForm main = OutputWindowDriver.Start(_stub.Port))
            {
                // a 周期 header holds the coloured number row under its title, a 号码 header only the title
                foreach (StatsRowMode mode in new[] { StatsRowMode.Cycle, StatsRowMode.Number })
                {
                    // Each call appends a section to _statsSections, so Last is the one just
                    // added.
                    FormDriver.Call(main, "AddStatsSection", "统计", mode, 0, new[] { 40 }, 1);
                    StatsSectionUi added = FormDriver.Get<List<StatsSectionUi>>(main, "_statsSections").Last();
                    // The grid must start 2 px below its header for both header styles.
                    Assert.Equal(added.HeaderPanel.Bottom + 2, added.Grid.Top);
                }

                OutputWindowDriver.SelectTab(main, 15);
                StatsSectionUi section = FormDriver.Get<StatsSectionUi>(main, "_positionSection");
                // The first sync builds the position-scheme labels that the second sync must
                // replace.
                FormDriver.Call(main, "SyncSmartNumberDeductionTabStyle", section);
                Control[] labels = section.SmartNumberPositionSchemeStrip.Controls.Cast<Control>().ToArray();
                Func<System.Drawing.Font[]> fonts = () => section.SmartNumberSchemeTabHeaders
                    .Concat(new[] { section.SmartNumberPlanABtn, section.SmartNumberPlanBBtn }).Select(b => b.Font).ToArray();
                // Captures the font objects; the second sync must reuse them, not create equal new
                // ones.
                System.Drawing.Font[] before = fonts();
                FormDriver.Call(main, "SyncSmartNumberDeductionTabStyle", section);
                Assert.NotEmpty(labels);
                // Labels from the first sync must be disposed once replaced, not just removed from
                // the strip.
                Assert.All(labels, l => Assert.True(l.IsDisposed));
                // Zip pairs old and new fonts by position, and ReferenceEquals requires each to be
                // the very same object.
                Assert.True(before.Zip(fonts(), ReferenceEquals).All(same => same), "a restyle that changed nothing replaced a tab's font");
                FormDriver.Close(main);
            }
        }

        [Fact]
        public void PosChaseSwitchFollowsAnUntrackedBallUntilItRepeats()
        {
            using (MainForm main = OutputWindowDriver.Start(_stub.Port))
            {
                OutputWindowDriver.SelectTab(main, 10);
                StatsRowUi row = OutputWindowDriver.BottomRow(main, 0);
                var draws = new List<DrawRecord>();
                Action<int> draw = delegate(int first)
                {
                    // Draw numbers rise with each call; Insert at 0 keeps the list newest first,
                    // as the updater expects.
                    var r = new DrawRecord { DrawNumber = (20261211000 + draws.Count).ToString() };
                    // Rotates 1–10 so that 第1名 shows first; first = 9 gives 9,10,1,2,…,8.
                    r.Numbers = Enumerable.Range(0, 10).Select(k => ((first - 1 + k) % 10 + 1).ToString()).ToList();
                    draws.Insert(0, r);
                    // The updater is rerun on the whole history after every new draw.
                    FormDriver.Call(main, "UpdatePosChaseSwitchStatsRow", row, row.Grid, draws, "PK10JSC", false);
                };
                // i % 8 + 1 cycles 1..8 over 40 draws, so 9 and 10 never appear at 第1名.
                for (int i = 0; i < 40; i++) draw(i % 8 + 1); // 第1名 draws only 1–8: those are tracked
                draw(9);
                // On the draw where 9 first appears, the row is not yet in number mode.
                Assert.Equal(0, row.PosChaseDisplayQueryNum);
                draw(3);
                Assert.Equal(9, row.PosChaseDisplayQueryNum); // number mode on the draw after the untracked 9
                draw(5);
                Assert.Equal(9, row.PosChaseDisplayQueryNum);
                draw(9);
                Assert.Equal(0, row.PosChaseDisplayQueryNum); // back when 9 repeats
                FormDriver.Close(main);
            }
        }

        /// <summary>Writes data/<code>.db as the program writes it; returns the newest draw number (its time lies in the current 07:00 session).</summary>
        private static string WriteLocalDraws(string root, string name = "极速赛车", string code = "PK10JSC", int newest = 9010)
        {
            // If the session is not active, the newest draw is placed at 05:59 today instead of
            // now.
            DateTime last = DaySession.IsSessionActive() ? DateTime.Now : DateTime.Today.AddHours(6).AddMinutes(-1);
            var draws = new List<DrawRecord>();
            for (int k = 0; k < 10; k++)
            {
                // Draws are 75 s apart, newest first.
                DateTime t = last.AddSeconds(-75 * k);
                // The number is the date plus newest − k, so the defaults give …9010 down to
                // …9001.
                var r = new DrawRecord { DrawNumber = last.ToString("yyyyMMdd") + (newest - k), TimeText = t.ToString("HH:mm:ss"), DrawTimeMs = (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds };
                // Each draw rotates 1–10 by k: k = 0 gives 1..10, k = 1 gives 2..10,1.
                for (int b = 0; b < 10; b++) r.Numbers.Add(((b + k) % 10 + 1).ToString());
                draws.Add(r);
            }
            Directory.CreateDirectory(Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(root, "data", code + ".db"),
                RecordParser.BuildDbJson(new ProfileConfig { Name = name, LotteryCode = code }, draws, false), Encoding.UTF8);
            return draws[0].DrawNumber;
        }
    }
}
