/*
 * Uploads local data to the cloud on a thread-pool timer, first after 5 seconds and then every 60
 * seconds, and also on demand. Each cycle checks the login, the offline licence, the trading
 * session and the server address, then pings the server and refreshes the AI balance. It then
 * pushes settings, draws, bet records, decision lines and runtime state for the current lottery,
 * in bounded batches. A SyncCursor stored under the root directory records what has been sent, so
 * the next cycle sends only newer items. Status is published through StatusChanged and
 * GetStatusText. Configure supplies the data sources; each data step returns early while its
 * source is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace LotteryMonitor
{
    /// <summary>单向后台云同步（增量上传 + 状态栏提示）。</summary>
    internal sealed class CloudSyncService
    {
        private readonly string _rootDir;
        /// <summary>
        /// Null while stopped; Start and Stop use this to avoid creating a second timer.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Marks a cycle in progress, so overlapping timer ticks and RequestSyncSoon calls are
        /// dropped rather than queued.
        /// </summary>
        private volatile bool _running;
        private CloudSyncState _state;
        private readonly object _lock = new object();
        private string _statusText = "云同步：未登录";
        private AuthSession _session;
        private Func<AppSettings> _getSettings;
        private Func<string> _getSettingsPath;
        private Func<ProfileConfig> _getProfile;
        private DrawRecordDatabase _drawDb;
        private BetRecordStore _betRecordStore;
        private DynamicDecisionHistory _decisionHistory;
        private DynamicRuntimeStore _runtimeStore;
        private AiBalanceInfo _aiBalanceInfo;
        private bool _hasAiBalanceInfo;
        /// <summary>
        /// Holds the failure of the current cycle's upload steps. It is reset from the settings
        /// step at the start of each cycle, and a later failing step overwrites an earlier one.
        /// </summary>
        private string _uploadError;

        public AuthSession Session { get { return _session; } }
        public event Action<CloudSyncState, string> StatusChanged;

        public CloudSyncService(string rootDir)
        {
            _rootDir = rootDir ?? "";
            // The session is loaded from the root directory, so a login saved earlier by TryLogin
            // is reused.
            _session = AuthSession.Load(_rootDir);
        }

        public void Configure(
            Func<AppSettings> getSettings,
            Func<string> getSettingsPath,
            Func<ProfileConfig> getProfile,
            DrawRecordDatabase drawDb,
            BetRecordStore betRecordStore,
            DynamicDecisionHistory decisionHistory,
            DynamicRuntimeStore runtimeStore)
        {
            _getSettings = getSettings;
            _getSettingsPath = getSettingsPath;
            _getProfile = getProfile;
            _drawDb = drawDb;
            _betRecordStore = betRecordStore;
            _decisionHistory = decisionHistory;
            _runtimeStore = runtimeStore;
        }

        public void Start()
        {
            if (_timer != null) return;
            // Each cycle runs on a thread-pool thread; calling Start again while the timer exists
            // does nothing.
            _timer = new Timer(delegate { RunSyncCycle(); }, null, 5000, 60000);
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        public void RequestSyncSoon()
        {
            // Queues a cycle immediately; if another cycle is still running, the queued one
            // returns at once.
            ThreadPool.QueueUserWorkItem(delegate { RunSyncCycle(); });
        }

        public bool TryLogin(string username, string password, out string error)
        {
            error = "";
            var settings = _getSettings != null ? _getSettings() : null;
            var machineId = MachineIdHelper.GetOrCreate(_rootDir, settings);
            var apiBase = CloudApiClient.ResolveApiBase(settings, _rootDir);
            // On success, the client writes the token into the shared _session, which this service
            // and every later client read.
            var client = new CloudApiClient(apiBase, _session);
            if (!client.Login(username, password, machineId, MachineIdHelper.GetMachineDisplayName(), out error))
                return false;

            // The caller's settings object receives the machine id and the username as returned by
            // the server; it is not saved to disk here.
            if (settings != null)
            {
                settings.MachineId = machineId;
                settings.CloudUsername = _session.Username;
            }
            _session.Save(_rootDir);
            SetState(CloudSyncState.Idle, "云同步：已登录 " + _session.Username);
            RequestSyncSoon();
            return true;
        }

        public void Logout()
        {
            _session.Clear(_rootDir);
            SetState(CloudSyncState.Offline, "云同步：未登录");
        }

        private void RunSyncCycle()
        {
            // Double-checked entry: the unlocked read skips most overlaps cheaply, and the locked
            // read-and-set lets only one thread proceed.
            if (_running) return;
            lock (_lock)
            {
                if (_running) return;
                _running = true;
            }
            try
            {
                // The preconditions are checked in order, and the first one that fails sets a
                // status and ends the cycle without uploading. The licence and trading-session
                // checks run before any network call.
                if (_session == null || !_session.IsLoggedIn || !_session.SyncEnabled)
                {
                    SetState(CloudSyncState.Offline, "云同步：离线模式");
                    return;
                }

                var settings = _getSettings != null ? _getSettings() : null;
                var clientId = UsageReporter.EnsureClientId(settings != null ? settings.UsageClientId : null);
                if (!LicenseService.IsAllowedOffline(_rootDir, clientId))
                {
                    SetState(CloudSyncState.Offline, "云同步：未激活或已到期");
                    return;
                }

                // Outside the active trading session the cycle pauses with state Idle rather than
                // Offline.
                if (!DaySession.IsSessionActive())
                {
                    SetState(CloudSyncState.Idle, "云同步：封盘时段暂停");
                    return;
                }

                var apiBase = CloudApiClient.ResolveApiBase(settings, _rootDir);
                if (string.IsNullOrEmpty(apiBase))
                {
                    SetState(CloudSyncState.Offline, "云同步：无服务器地址");
                    return;
                }

                SetState(CloudSyncState.Syncing, "云同步：上传中…");
                var client = new CloudApiClient(apiBase, _session);
                string pingErr;
                // A failed ping stops the cycle before anything is uploaded.
                if (!client.Ping(out pingErr))
                {
                    SetState(CloudSyncState.Offline, "云同步：离线（" + pingErr + "）");
                    return;
                }

                SyncAiBalance(client);

                // The cursor is loaded fresh each cycle and saved once after all the steps. If an
                // exception occurs before Save, the cursor on disk stays unchanged, and the same
                // items are picked up again next cycle.
                var cursor = SyncCursor.Load(_rootDir);
                string uploadErr;

                // The settings timestamp is updated only when an upload actually happened. An
                // unchanged file returns false with an empty error, which also clears the previous
                // cycle's _uploadError.
                if (SyncSettings(client, cursor, out uploadErr))
                    cursor.SettingsSyncedAt = DateTime.Now.ToString("o");
                _uploadError = uploadErr;

                var profile = _getProfile != null ? _getProfile() : null;
                var code = profile != null ? profile.LotteryCode : "";
                // Without a lottery code from the profile, only settings are synced.
                if (!string.IsNullOrEmpty(code))
                {
                    SyncDraws(client, cursor, code);
                    SyncBetRecords(client, cursor, code);
                    SyncDecisions(client, cursor, code);
                    SyncRuntime(client, cursor, code);
                }

                cursor.Save(_rootDir);
                if (!string.IsNullOrEmpty(_uploadError))
                    SetState(CloudSyncState.Error, "云同步失败：" + _uploadError);
                else
                    SetState(CloudSyncState.Ok, BuildSyncedStatusText());
            }
            catch (Exception ex)
            {
                SetState(CloudSyncState.Error, "云同步失败：" + ex.Message);
            }
            finally
            {
                // Cleared in finally, so an exception or an early return never blocks later
                // cycles.
                _running = false;
            }
        }

        /// <summary>
        /// The cursor field LastSettingsHash stores the full filtered JSON text, and an exact
        /// ordinal match skips the upload. A missing settings file also returns false with no
        /// error.
        /// </summary>
        private bool SyncSettings(CloudApiClient client, SyncCursor cursor, out string error)
        {
            error = "";
            var path = _getSettingsPath != null ? _getSettingsPath() : null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            var syncJson = SettingsSyncFilter.BuildSyncJson(File.ReadAllText(path, Encoding.UTF8));
            if (string.Equals(syncJson, cursor.LastSettingsHash, StringComparison.Ordinal)) return false;

            if (!client.UploadSettings(syncJson, out error)) return false;
            cursor.LastSettingsHash = syncJson;
            return true;
        }

        /// <summary>
        /// Walks the draws backwards from the end of the list and keeps up to 80 whose draw number
        /// sorts after the last uploaded one under ordinal comparison. It also tracks the largest
        /// number sent. Example: with draws 1003 to 1010 and a cursor of "1005", it sends 1010 down
        /// to 1006 and records "1010".
        /// </summary>
        private void SyncDraws(CloudApiClient client, SyncCursor cursor, string lotteryCode)
        {
            if (_drawDb == null) return;
            var draws = _drawDb.Load(lotteryCode);
            if (draws == null || draws.Count == 0) return;
            var lastUploaded = cursor.GetLastDraw(lotteryCode);
            var batch = new List<string>();
            string newest = null;
            for (var i = draws.Count - 1; i >= 0; i--)
            {
                if (batch.Count >= 80) break;
                var d = draws[i];
                if (d == null || string.IsNullOrEmpty(d.DrawNumber)) continue;
                if (!string.IsNullOrEmpty(lastUploaded) &&
                    string.Compare(d.DrawNumber, lastUploaded, StringComparison.Ordinal) <= 0)
                    continue;
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"draw_number\":").Append(JsonHelper.Quote(d.DrawNumber)).Append(',');
                // draw_time_ms is written as a bare number, while each drawn number is written as
                // a quoted string.
                sb.Append("\"draw_time_ms\":").Append(d.DrawTimeMs).Append(',');
                sb.Append("\"numbers\":[");
                for (var j = 0; j < (d.Numbers != null ? d.Numbers.Count : 0); j++)
                {
                    if (j > 0) sb.Append(',');
                    sb.Append(JsonHelper.Quote(d.Numbers[j] ?? ""));
                }
                sb.Append("]}");
                batch.Add(sb.ToString());
                if (newest == null || string.Compare(d.DrawNumber, newest, StringComparison.Ordinal) > 0)
                    newest = d.DrawNumber;
            }
            if (batch.Count == 0) return;
            var bodyArr = "[" + string.Join(",", batch) + "]";
            string err;
            // The cursor moves only after a successful upload, so a failed batch is built again
            // next cycle.
            if (client.UploadDraws(lotteryCode, bodyArr, out err))
                cursor.SetLastDraw(lotteryCode, newest);
            else
                _uploadError = err;
        }

        private void SyncBetRecords(CloudApiClient client, SyncCursor cursor, string lotteryCode)
        {
            if (_betRecordStore == null) return;
            var path = BetRecordStore.GetFilePath(_rootDir, lotteryCode);
            if (!File.Exists(path)) return;
            var last = cursor.GetBetRecordLine(lotteryCode);
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            // A cursor at or past the line count means there is nothing new to send.
            if (last >= lines.Length) return;
            var batch = new List<string>();
            var next = last;
            for (var i = last; i < lines.Length; i++)
            {
                if (batch.Count >= 100) break;
                // next also advances over blank lines, so blank lines inside a batch are consumed
                // without being sent.
                next = i + 1;
                var line = lines[i] != null ? lines[i].Trim() : "";
                if (string.IsNullOrEmpty(line)) continue;
                batch.Add(line);
            }
            if (batch.Count == 0) return;
            var bodyArr = "[" + string.Join(",", batch) + "]";
            string err;
            if (client.UploadBetRecords(lotteryCode, bodyArr, out err))
                cursor.SetBetRecordLine(lotteryCode, next);
            else
                _uploadError = err;
        }

        /// <summary>
        /// Decision history is a single file shared by all lotteries, but each lottery has its own
        /// line cursor. Only lines containing "lottery":"code", with or without one space after the
        /// colon and matched case-insensitively, are sent, up to 50 per cycle. Lines for other
        /// lotteries are passed over by the cursor.
        /// </summary>
        private void SyncDecisions(CloudApiClient client, SyncCursor cursor, string lotteryCode)
        {
            if (_decisionHistory == null) return;
            var path = AppDataStore.DecisionHistoryPath(_rootDir);
            if (!File.Exists(path)) return;
            var last = cursor.GetDecisionLine(lotteryCode);
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            if (last >= lines.Length) return;
            var batch = new List<string>();
            var next = last;
            for (var i = last; i < lines.Length; i++)
            {
                if (batch.Count >= 50) break;
                next = i + 1;
                var line = lines[i] != null ? lines[i].Trim() : "";
                if (string.IsNullOrEmpty(line)) continue;
                if (lotteryCode.Length > 0 &&
                    line.IndexOf("\"lottery\":\"" + lotteryCode + "\"", StringComparison.OrdinalIgnoreCase) < 0 &&
                    line.IndexOf("\"lottery\": \"" + lotteryCode + "\"", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                batch.Add(line);
            }
            if (batch.Count == 0) return;
            var bodyArr = "[" + string.Join(",", batch) + "]";
            string err;
            if (client.UploadDecisions(lotteryCode, bodyArr, out err))
                cursor.SetDecisionLine(lotteryCode, next);
            else
                _uploadError = err;
        }

        private void SyncRuntime(CloudApiClient client, SyncCursor cursor, string lotteryCode)
        {
            if (_runtimeStore == null) return;
            _runtimeStore.Load(lotteryCode);
            var json = "";
            var path = DynamicRuntimeStore.GetStatePath(_rootDir, lotteryCode);
            if (File.Exists(path)) json = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return;
            // Change detection compares the text's GetHashCode, stored as a string in the cursor;
            // an equal value skips the upload.
            var hash = json.GetHashCode().ToString();
            if (string.Equals(hash, cursor.GetRuntimeHash(lotteryCode), StringComparison.Ordinal)) return;
            string err;
            if (client.UploadRuntime(lotteryCode, json, out err))
                cursor.SetRuntimeHash(lotteryCode, hash);
            else
                _uploadError = err;
        }

        /// <summary>
        /// On success, the balance is kept in memory for the status text and also written to
        /// ai_balance.json in the root directory. A failed fetch leaves the previous values in
        /// place, and write errors are ignored.
        /// </summary>
        private void SyncAiBalance(CloudApiClient client)
        {
            AiBalanceInfo info;
            string err;
            if (!client.TryFetchAiBalance(out info, out err)) return;
            _aiBalanceInfo = info;
            _hasAiBalanceInfo = true;
            try
            {
                var path = Path.Combine(_rootDir, "ai_balance.json");
                var sb = new StringBuilder();
                sb.Append('{');
                // Written with at most four decimals in the invariant culture, so 12.34567 becomes
                // "12.3457".
                sb.Append("\"balance\":").Append(info.Balance.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
                sb.Append("\"manual_override\":").Append(info.ManualOverride ? "true" : "false").Append(',');
                sb.Append("\"synced_with_client\":").Append(info.SyncedWithClient ? "true" : "false").Append(',');
                sb.Append("\"updated_at\":").Append(JsonHelper.Quote(info.UpdatedAt ?? "")).Append(',');
                sb.Append("\"synced_at\":").Append(JsonHelper.Quote(DateTime.Now.ToString("o")));
                sb.Append('}');
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// The AI balance is appended only when the server reports it as manually overridden and
        /// synced with this client. The value is multiplied by 10 and shown with a W suffix, so a
        /// balance of 1.5 shows as "15W".
        /// </summary>
        private string BuildSyncedStatusText()
        {
            var text = "云同步：已同步 " + DateTime.Now.ToString("HH:mm:ss");
            if (_hasAiBalanceInfo && _aiBalanceInfo.ManualOverride && _aiBalanceInfo.SyncedWithClient)
            {
                var wan = _aiBalanceInfo.Balance * 10.0;
                text += " · AI算力 " + wan.ToString("0.##") + "W";
            }
            return text;
        }

        /// <summary>
        /// Called from thread-pool cycles as well as from the caller's thread in TryLogin and
        /// Logout, so StatusChanged handlers run on whichever thread set the state.
        /// </summary>
        private void SetState(CloudSyncState state, string text)
        {
            _state = state;
            _statusText = text ?? "";
            if (StatusChanged != null) StatusChanged(_state, _statusText);
        }

        public string GetStatusText() { return _statusText ?? ""; }

    }
}
