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
        private static readonly string[] TabNames =
        {
            "号码查询", "位置查询", "号码次数查询", "位置次数查询", "近期号码查询", "连号查询", "追号查询", "位置动态",
            "自动切换", "智能AI", "位追切换", "AI数据", "基线对照", "动态捕捉", "智能监控", "智能号码"
        };
        private readonly StubServer _stub;

        public MainFormTests(StubServer stub) { _stub = stub; }

        [Fact]
        public void StartsWithToolbarTabsAndTheLocalDrawsAndSavesOnClose()
        {
            string root = TestRoot.CreateAppRoot(_stub.Port);
            string newest = WriteLocalDraws(root);
            using (MainForm form = new MainForm())
            {
                FormDriver.Show(form, null);
                var visible = FormDriver.All(form).Where(c => c.Visible).ToList();
                foreach (string text in new[] { "刷新", "设置", "输出", "规则" })
                    Assert.Contains(visible, c => c is Button && c.Text == text);
                Assert.Contains(visible, c => c is Button && (c.Text == "显示" || c.Text == "隐藏"));
                Assert.Contains(visible, c => c is Label && c.Text == "玩法");
                Assert.Contains(visible, c => c is Label && c.Text == "码");
                foreach (string name in TabNames)
                    Assert.Contains(visible, c => c is Button && c.Text == name);

                ListView list = visible.OfType<ListView>().Single(l => l.Columns.Cast<ColumnHeader>().Any(h => h.Text == "赛道"));
                Assert.True(FormDriver.PumpUntil(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == newest)), "draw list lacks " + newest);

                FormDriver.Close(form);
            }
            Assert.True(File.Exists(Path.Combine(root, "config", "config", "stats_inputs.json")));
            Assert.Contains("\"window_geometry\"", File.ReadAllText(Path.Combine(root, "config", "config", "settings.json"), Encoding.UTF8));
        }

        [Fact]
        public void SettingsDialogOkWritesSettingsJsonAndHidesTheTab()
        {
            string root = TestRoot.CreateAppRoot(_stub.Port);
            using (MainForm form = new MainForm())
            {
                FormDriver.Show(form, delegate(Form dlg)
                {
                    if (dlg.Text != "设置" || !dlg.Visible) return;
                    dlg.Controls.OfType<TextBox>().Single(t => t.UseSystemPasswordChar).Text = "pw-7";
                    dlg.Controls.OfType<NumericUpDown>().Single().Value = 90;
                    FormDriver.All(dlg).OfType<CheckBox>().Single(c => c.Text == "智能监控").Checked = false;
                    dlg.Controls.OfType<Button>().Single(b => b.Text == "确定").PerformClick();
                });
                FormDriver.All(form).OfType<Button>().Single(b => b.Text == "设置").PerformClick();

                string json = File.ReadAllText(Path.Combine(root, "config", "config", "settings.json"), Encoding.UTF8);
                Assert.Contains("\"admin_password\": \"pw-7\"", json);
                Assert.Matches("\"name\": \"极速赛车\"[^}]*\"refresh_seconds\": 90", json);
                Assert.Contains("\"function_query_tab_visible\": [true, true, true, true, true, true, true, true, true, true, true, true, true, true, false, true]", json);
                Assert.DoesNotContain(FormDriver.All(form), c => c.Visible && c is Button && c.Text == "智能监控");
                FormDriver.Close(form);
            }
        }

        [Fact]
        public void RestartOnTheDynamicTabKeepsTheSavedKeyAndOptions()
        {
            string root = TestRoot.CreateAppRoot(_stub.Port, "smart_ai_api_key", "\"sk-saved\"", "dynamic_continue_on_hit", "false");
            string config = Path.Combine(root, "config", "config");
            File.WriteAllText(Path.Combine(config, "stats_inputs.json"), "{\"profiles\":{\"极速赛车\":{\"fields\":{\"__combo_index__\":\"13\"}}}}", Encoding.UTF8);
            using (MainForm form = new MainForm())
            {
                FormDriver.Show(form, null);
                FormDriver.Close(form);
            }
            string json = File.ReadAllText(Path.Combine(config, "settings.json"), Encoding.UTF8);
            Assert.Contains("\"smart_ai_api_key\": \"sk-saved\"", json);
            Assert.Contains("\"dynamic_continue_on_hit\": false", json);
        }

        /// <summary>Writes data/PK10JSC.db as the program writes it; returns the newest draw number (its time lies in the current 07:00 session).</summary>
        private static string WriteLocalDraws(string root)
        {
            DateTime last = DaySession.IsSessionActive() ? DateTime.Now : DateTime.Today.AddHours(6).AddMinutes(-1);
            var draws = new List<DrawRecord>();
            for (int k = 0; k < 10; k++)
            {
                DateTime t = last.AddSeconds(-75 * k);
                var r = new DrawRecord { DrawNumber = last.ToString("yyyyMMdd") + (9010 - k), TimeText = t.ToString("HH:mm:ss"), DrawTimeMs = (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds };
                for (int b = 0; b < 10; b++) r.Numbers.Add(((b + k) % 10 + 1).ToString());
                draws.Add(r);
            }
            Directory.CreateDirectory(Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(root, "data", "PK10JSC.db"),
                RecordParser.BuildDbJson(new ProfileConfig { Name = "极速赛车", LotteryCode = "PK10JSC" }, draws, false), Encoding.UTF8);
            return draws[0].DrawNumber;
        }
    }
}
