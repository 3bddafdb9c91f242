/*
 * Unit tests, run with no form shown, that pin down the data rules beneath the jobs. JsonHelper is
 * checked both as a key-based reader of scalars from raw text and as an in-place editor of
 * settings text. DrawRecordDatabase is checked for merging by draw number and for filtering and
 * purging on load. ProfileConfig.LoadAll is read against the repository's settings.json, and
 * LicenseService.Resolve against a cache file written under a temp root. Each test that touches
 * disk takes its own directory from TestRoot.NewTempDir, so these tests share no files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LotteryMonitor.Tests
{
    /// <summary>The rules the jobs rest on: lenient JSON, the draw database, profiles of settings.json and the licence cache.</summary>
    public sealed class CoreTests
    {
        /// <summary>
        /// GetString finds a key by name anywhere in the text rather than by path, so the nested
        /// message is found without naming its parent "error" object, and its escaped quotes come
        /// back unescaped.
        /// </summary>
        [Fact]
        public void JsonHelperReadsTheShapesItsCallersGiveIt()
        {
            // OpenAI-style error body: the message is nested and holds escaped quotes
            Assert.Equal("key \"sk-1\" invalid", JsonHelper.GetString("{\"error\":{\"message\":\"key \\\"sk-1\\\" invalid\",\"type\":\"auth\"}}", "message", ""));
            // numbers and booleans come back as their text; null, objects and missing keys give the default
            string licence = "{\"days_left\": 12, \"allowed\":false, \"reason\":null, \"detail\":[{\"msg\":\"x\"}], \"ai_power_balance\":12.5}";
            Assert.Equal("12", JsonHelper.GetString(licence, "days_left", ""));
            Assert.Equal("false", JsonHelper.GetString(licence, "allowed", ""));
            Assert.Equal("d", JsonHelper.GetString(licence, "reason", "d"));
            Assert.Equal("d", JsonHelper.GetString(licence, "detail", "d"));
            // A null JSON text gives the default instead of throwing.
            Assert.Equal("d", JsonHelper.GetString(null, "detail", "d"));
            // GetNumberString keeps the fraction, so 12.5 comes back as the text "12.5".
            Assert.Equal("12.5", JsonHelper.GetNumberString(licence, "ai_power_balance", ""));
            // GetBool reads the literal false over a true default, and a missing key keeps the
            // default.
            Assert.False(JsonHelper.GetBool(licence, "allowed", true));
            Assert.True(JsonHelper.GetBool(licence, "missing", true));
            // \u escapes as Python's json.dump writes Chinese; a key is matched whole, not as a prefix
            Assert.Equal("极速赛车", JsonHelper.GetString("{\"selected_profile\": \"\\u6781\\u901f\\u8d5b\\u8f66\"}", "selected_profile", ""));
            // Each target key has a longer twin placed before it (hit_counts before hit_count,
            // list_sticky_miss before list_sticky), so a prefix match would return the wrong
            // value.
            string line = "{\"hit_counts\":[1,2],\"list_sticky_miss\":4,\"hit_count\":3,\"list_sticky\":\"x\",\"kind\":-1}";
            Assert.Equal(3, JsonHelper.GetInt(line, "hit_count", 0));
            Assert.Equal("x", JsonHelper.GetString(line, "list_sticky", ""));
            // A leading minus sign is kept when parsing an integer.
            Assert.Equal(-1, JsonHelper.GetInt(line, "kind", 0));
            Assert.Equal(-7, JsonHelper.GetInt(line, "absent", -7));
            // Escape keeps Chinese (stats_inputs.json keys are read back raw); Quote(null) is an empty string
            Assert.Equal("极速\\\"a\\\\b\\\"\\n", JsonHelper.Escape("极速\"a\\b\"\n"));
            Assert.Equal("\"\"", JsonHelper.Quote(null));
            // brace matching skips braces inside strings
            string content = "x {\"a\":\"}{\",\"b\":[1,{\"c\":\"]\"}]} y";
            // Start index 2 is the outer brace, and its match is the last brace, at Length - 3
            // because " y" follows it.
            Assert.Equal(content.Length - 3, JsonHelper.FindMatchingBrace(content, 2));
            // The match for the first [ is the ] just after the inner object's }, not the ] inside
            // the "c" string.
            Assert.Equal(content.IndexOf("}]") + 1, JsonHelper.FindMatchingBracket(content, content.IndexOf('[')));
            // An object that is never closed yields -1.
            Assert.Equal(-1, JsonHelper.FindMatchingBrace("{\"a\":1", 0));
        }

        /// <summary>
        /// A missing key is inserted on the line after its anchor key, with the same two-space
        /// indent and with commas fixed so the text stays valid JSON; a key that already exists has
        /// its value replaced where it stands.
        /// </summary>
        [Fact]
        public void JsonHelperUpsertsAfterTheAnchorAndReplacesOnlyTheFirstValue()
        {
            string settings = "{\n  \"usage_telemetry_enabled\": true,\n  \"login_url\": \"\"\n}";
            // The quote in the value must be written escaped as \".
            JsonHelper.UpsertStringField(ref settings, "usage_client_id", "c\"1", "usage_telemetry_enabled");
            // The anchor login_url is the last field, so a comma is added after its value and the
            // new field becomes last, with no trailing comma.
            JsonHelper.UpsertStringField(ref settings, "window_geometry", "1000x720+10+20", "login_url");
            // The anchor here is the field inserted on the line above, so insertions can chain.
            JsonHelper.UpsertIntField(ref settings, "pane_sash_x", 430, "window_geometry");
            Assert.Equal("{\n  \"usage_telemetry_enabled\": true,\n  \"usage_client_id\": \"c\\\"1\",\n  \"login_url\": \"\",\n"
                + "  \"window_geometry\": \"1000x720+10+20\",\n  \"pane_sash_x\": 430\n}", settings);
            // The "$1" checks that the new value is written as literal text and not treated as a
            // substitution pattern.
            JsonHelper.UpsertStringField(ref settings, "usage_client_id", "$1 新", "usage_telemetry_enabled");
            JsonHelper.UpsertIntField(ref settings, "pane_sash_x", 200, "window_geometry");
            Assert.Equal("$1 新", JsonHelper.GetString(settings, "usage_client_id", ""));
            Assert.Equal(200, JsonHelper.GetInt(settings, "pane_sash_x", 0));
            // Splitting on the key name and skipping the first piece leaves exactly one piece, so
            // after two updates the key still occurs once.
            Assert.Single(settings.Split(new[] { "usage_client_id" }, StringSplitOptions.None).Skip(1));
        }

        /// <summary>
        /// DrawTimeMs is milliseconds since the Unix epoch in UTC, computed from the same local
        /// time so both fields agree; TimeText is the clock part in invariant culture.
        /// </summary>
        private static DrawRecord Draw(string number, DateTime time, params string[] numbers)
        {
            return new DrawRecord
            {
                DrawNumber = number,
                DrawTimeLocal = time,
                DrawTimeMs = (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                TimeText = time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                Numbers = numbers.ToList()
            };
        }

        [Fact]
        public void DrawDatabaseMergesByDrawNumberAndPurgesAfterSevenDays()
        {
            string root = TestRoot.NewTempDir("db");
            var db = new DrawRecordDatabase(root);
            var profile = new ProfileConfig { Name = "极速赛车", LotteryCode = "PK10JSC" };
            // Seconds and fractions are dropped so the stored times compare exactly with the
            // minute offsets after the database round trip.
            DateTime now = DateTime.Now.Date.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute);
            db.MergeAndSave(profile, new[]
            {
                Draw("202601010001", now.AddMinutes(-2), "3", "10", "1"),
                Draw("202601010002", now.AddMinutes(-1), "4", "5", "6"),
                Draw("201912310001", now.AddDays(-8), "1", "2", "3")
            });
            // The first save time is kept so the later re-merge can be shown to leave it
            // unchanged.
            long firstSaved = db.Load("PK10JSC").Single(r => r.DrawNumber == "202601010002").SavedAtMs;
            // the same draw again without numbers or time keeps what is stored; a new draw is added
            db.MergeAndSave(profile, new[] { new DrawRecord { DrawNumber = "202601010002" }, Draw("202601010003", now, "7", "8", "9") });

            List<DrawRecord> loaded = db.Load("PK10JSC");
            // Load returns newest first, and the eight-day-old draw from the first merge is gone.
            Assert.Equal(new[] { "202601010003", "202601010002", "202601010001" }, loaded.Select(r => r.DrawNumber));
            DrawRecord kept = loaded[1];
            Assert.Equal(new[] { "4", "5", "6" }, kept.Numbers);
            Assert.Equal(now.AddMinutes(-1), kept.DrawTimeLocal);
            Assert.Equal(now.AddMinutes(-1).ToString("HH:mm:ss"), kept.TimeText);
            Assert.Equal(firstSaved, kept.SavedAtMs);

            // a record older than 7 days in the file is purged on load; a draw number that is not all digits is dropped
            File.WriteAllText(Path.Combine(root, "data", "LUCKYSB.db"), RecordParser.BuildDbJson(profile, new List<DrawRecord>
            {
                Draw("12", now, "01", "10"), Draw("x12", now), Draw("11", now.AddDays(-8), "1")
            }, true));
            // On load, "x12" is dropped for its letter and "11" is dropped for being eight days
            // old, leaving only "12".
            List<DrawRecord> lucky = db.Load("LUCKYSB");
            Assert.Equal("12", lucky.Single().DrawNumber);
            // Numbers are normalised on load, so "01" becomes "1".
            Assert.Equal(new[] { "1", "10" }, lucky[0].Numbers);
            // The purge is written back to the file, not only filtered in memory.
            Assert.DoesNotContain("\"11\"", File.ReadAllText(Path.Combine(root, "data", "LUCKYSB.db")));
            // Text that is not JSON parses to an empty list rather than throwing.
            Assert.Empty(RecordParser.ParseRecords("<html>not json</html>"));
        }

        [Fact]
        public void ProfilesLoadFromTheShippedSettings()
        {
            // The settings.json under config/config in the repository is read as UTF-8, and the
            // profile order follows the file.
            List<ProfileConfig> profiles = ProfileConfig.LoadAll(File.ReadAllText(Path.Combine(TestRoot.RepoDir, "config", "config", "settings.json"), Encoding.UTF8));
            Assert.Equal(new[] { "极速赛车:PK10JSC", "幸运飞艇:LUCKYSB", "极速时时彩:SSCJSC" }, profiles.Select(p => p.Name + ":" + p.LotteryCode));
            Assert.All(profiles, p =>
            {
                Assert.Equal("127.0.0.1:18080", p.Domain);
                Assert.Equal("http://127.0.0.1:18080/api68", p.OpenApiUrl);
                Assert.Equal(0, p.RefreshSeconds);
            });
            // a profile without a lottery code is left out; an absent domain stays null (the site label falls back to 91600.vip)
            ProfileConfig only = ProfileConfig.LoadAll("{\"profiles\":[{\"name\":\"\\u6781\\u901f\\u8d5b\\u8f66\",\"lottery_code\":\"PK10JSC\",\"refresh_seconds\":20},{\"name\":\"x\"}]}").Single();
            Assert.Equal("极速赛车", only.Name);
            Assert.Null(only.Domain);
            Assert.Equal(20, only.RefreshSeconds);
        }

        [Fact]
        public void LicenceCacheIsReadOnlyForItsClientAndUntilItExpires()
        {
            string root = TestRoot.NewTempDir("lic");
            // With no cache file yet, the reason says activation is needed.
            Assert.Equal("需要后台激活后才能使用", LicenseService.Resolve(root, "", "client-a", false).Reason);
            // A blank client id gets its own invalid-client reason.
            Assert.Equal("客户端标识无效", LicenseService.Resolve(root, "", " ", false).Reason);

            string cache = Path.Combine(root, "config", "config", "license_cache.json");
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            // The expiry is written as UTC text three days ahead, in the yyyy-MM-dd HH:mm:ss form
            // the cache holds.
            string future = DateTime.UtcNow.AddDays(3).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            File.WriteAllText(cache, "{\"client_id\":\"client-a\",\"required\":true,\"allowed\":false,\"activated\":true,\"expires_at_utc\":\"" + future + "\",\"reason\":\"后台已停用\"}");
            // An unexpired cache for the same client is used as written, so its stored reason is
            // returned.
            Assert.Equal("后台已停用", LicenseService.Resolve(root, "", "client-a", false).Reason);
            // The cache belongs to client-a, so client-b gets the no-cache reason.
            Assert.Equal("需要后台激活后才能使用", LicenseService.Resolve(root, "", "client-b", false).Reason);

            File.WriteAllText(cache, "{\"client_id\":\"client-a\",\"required\":true,\"allowed\":false,\"activated\":true,\"expires_at_utc\":\"2020-01-01 00:00:00\",\"reason\":\"后台已停用\"}");
            // Once expired, the cache yields the expiry reason in place of its stored one and is
            // not allowed offline.
            LicenseStatus expired = LicenseService.Resolve(root, "", "client-a", false);
            Assert.Equal("授权已到期，请联系管理员续期", expired.Reason);
            Assert.False(expired.Allowed);
            Assert.False(LicenseService.IsAllowedOffline(root, "client-a"));
        }
    }
}
