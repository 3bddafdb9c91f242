using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace LotteryMonitor.Tests
{
    /// <summary>Self-update (job 7) against the update stand-in; every run uses a temp "hmjc.exe", never the runner's files.</summary>
    public class UpdateTests : IClassFixture<StubServer>
    {
        private static readonly byte[] OldExe = Encoding.ASCII.GetBytes("MZ old program");
        private static readonly byte[] NewExe = Encoding.ASCII.GetBytes("MZ new program 3.0.100");
        private readonly StubServer _stub;

        public UpdateTests(StubServer stub)
        {
            _stub = stub;
        }

        private string Manifest { get { return _stub.BaseUrl + "/update/manifest.json"; } }

        /// <summary>Has the stand-in offer <paramref name="version"/> and <paramref name="file"/>; returns a temp root holding the running "hmjc.exe".</summary>
        private string Offer(string version, byte[] file, string sharePassword = "")
        {
            string dir = Path.Combine(_stub.StateDir, "update");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "version.txt"), version);
            File.WriteAllBytes(Path.Combine(dir, "hmjc.exe"), file);
            File.WriteAllText(Path.Combine(dir, "share_password.txt"), sharePassword);
            string root = TestRoot.NewTempDir("update");
            File.WriteAllBytes(Path.Combine(root, "hmjc.exe"), OldExe);
            return root;
        }

        /// <summary>Kills the replacer started for <paramref name="root"/> (found by its script path); false if none was running.</summary>
        private static bool StopReplacer(string root)
        {
            string script = Path.Combine(root, "hmjc_update.sh");
            for (DateTime end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; Thread.Sleep(50))
            {
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    string cmdline;
                    if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                    try { cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")); } catch { continue; }
                    if (cmdline.Contains(script))
                    {
                        using (Process p = Process.GetProcessById(pid)) p.Kill();
                        return true;
                    }
                }
            }
            return false;
        }

        [Fact]
        public void WebOfferNotNewer_IsUpToDateWithNoticeThatLetsTheShareLinkTry()
        {
            // "3.0.9" sorts after "3.0.49" as text but is the older version.
            foreach (string offered in new[] { "3.0.49", "3.0.9" })
            {
                string root = Offer(offered, NewExe);
                UpdateResult r = AppUpdater.TryUpdateFromWeb(Manifest, Path.Combine(root, "hmjc.exe"), "3.0.49", root);
                Assert.Equal(UpdateStatus.UpToDate, r.Status);
                Assert.False(r.RestartRequested);
                Assert.Contains("网站暂无", r.Message);
                Assert.False(File.Exists(Path.Combine(root, "hmjc.exe.new")), offered);
            }
        }

        [Fact]
        public void WebOfferNewer_IsDownloadedStagedAndAsksForRestart()
        {
            string root = Offer("3.0.100", NewExe); // newer than 3.0.49, though it sorts before it as text
            string exe = Path.Combine(root, "hmjc.exe");
            UpdateResult r;
            bool replacerRunning;
            try
            {
                r = AppUpdater.TryUpdateFromWeb(Manifest, exe, "3.0.49", root);
            }
            finally
            {
                replacerRunning = StopReplacer(root);
            }
            Assert.Equal(UpdateStatus.Updated, r.Status);
            Assert.True(r.RestartRequested);
            Assert.Contains("3.0.100", r.Message);
            Assert.True(replacerRunning);
            Assert.Equal(NewExe, File.ReadAllBytes(exe + ".new"));
            Assert.Equal(OldExe, File.ReadAllBytes(exe));
            string script = File.ReadAllText(Path.Combine(root, "hmjc_update.sh"));
            using (Process self = Process.GetCurrentProcess())
                Assert.Contains("kill -0 " + self.Id + " ", script);
            Assert.Contains("mv -f '" + exe + ".new' '" + exe + "'", script);
            Assert.Contains("'3.0.100' > '" + Path.Combine(root, "app_version.txt") + "'", script);
        }

        [Fact]
        public void BrokenDownloadOrManifest_Fails()
        {
            string root = Offer("3.0.50", Encoding.ASCII.GetBytes("<html>502 Bad Gateway</html>"));
            string exe = Path.Combine(root, "hmjc.exe");
            UpdateResult broken = AppUpdater.TryUpdateFromWeb(Manifest, exe, "3.0.49", root);
            Assert.Equal(UpdateStatus.Failed, broken.Status);
            Assert.False(broken.RestartRequested);
            Assert.Contains("3.0.50", broken.Message);
            Assert.DoesNotContain("网站暂无", broken.Message);
            Assert.Equal(new[] { exe }, Directory.GetFiles(root));

            // No manifest at all: failed, but worded so that the share link gets its turn.
            UpdateResult missing = AppUpdater.TryUpdateFromWeb(_stub.BaseUrl + "/update/missing.json", exe, "3.0.49", root);
            Assert.Equal(UpdateStatus.Failed, missing.Status);
            Assert.Contains("网站暂无", missing.Message);
        }

        [Fact]
        public void ShareLink_ChecksPasswordAndComparesTheOfferedVersion()
        {
            string root = Offer("3.0.49", NewExe, "abc");
            string exe = Path.Combine(root, "hmjc.exe");
            string share = _stub.BaseUrl + "/update/share";
            UpdateResult wrong = AppUpdater.TryUpdate(share, "x", exe, "3.0.49", root);
            Assert.Equal(UpdateStatus.Failed, wrong.Status);
            Assert.Contains("密码", wrong.Message);
            UpdateResult right = AppUpdater.TryUpdate(share, "abc", exe, "3.0.49", root);
            Assert.Equal(UpdateStatus.UpToDate, right.Status);
            Assert.False(right.RestartRequested);
            Assert.Contains("3.0.49", right.Message);
        }

        [Fact]
        public void ManifestUrl_FromSettingsElseFromWebsite_ClientBChannelForCaptureOnly()
        {
            var s = new AppSettings { UpdateManifestUrl = " http://h/m.json ", WebsiteBaseUrl = "http://site/" };
            Assert.Equal("http://h/m.json", UpdateConfigResolver.ResolveManifestUrlWithRemote("", s));
            s.UpdateManifestUrl = "";
            Assert.Equal("http://site/update/manifest.json", UpdateConfigResolver.ResolveManifestUrlWithRemote("", s));
            s.UiDynamicCaptureOnly = true;
            Assert.Equal("http://site/update/manifest-b.json", UpdateConfigResolver.ResolveManifestUrlWithRemote("", s));
            Assert.Equal("", UpdateConfigResolver.ResolveManifestUrlWithRemote("", new AppSettings()));
        }
    }
}
