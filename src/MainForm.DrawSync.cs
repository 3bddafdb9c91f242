/*
 * Turns fetched draw records into screen state and limits how often the remote draw sources are
 * contacted; it also keeps the client licence and usage reporting up to date. ApplyRecordsToUi
 * compares the lottery code, latest draw number and record count with the last applied values, and
 * rebuilds the list, the stats and any open output-query windows only when one of them changed.
 * The status text is rewritten on every call. GetRemoteSkipReason and IsCacheFreshEnough read the
 * timestamps and the failure backoff that RegisterRemoteFailure updates whenever a source in
 * FetchRemoteSafe throws a WebException. Licence checks apply a cached status at once, then
 * refresh online on a pool thread and marshal the result back with BeginInvoke. The rest rebuilds
 * highlight sets for linked and chase number queries and answers per-ball highlight questions from
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Receives the full record set for a profile and how it was obtained. syncedFromSite true
        /// means a remote fetch succeeded; otherwise a non-empty fetchError explains why local data
        /// is shown, and neither means a plain local update. The expensive UI work is gated on
        /// uiRefresh, while the status label, AI capture sync and auto-refresh scheduling run on
        /// every call.
        /// </summary>
        private void ApplyRecordsToUi(List<DrawRecord> records, ProfileConfig profile, bool syncedFromSite, string fetchError)
        {
            // listRecords feeds the list view and its count in the status text, and todayRecords
            // only the today count. An unknown latest draw becomes an empty string, so the
            // comparison below never sees null.
            List<DrawRecord> listRecords = DailyStats.GetListRecords(records);
            List<DrawRecord> todayRecords = DailyStats.GetTodayRecords(records);
            string drawNo = GetLatestDrawNumber(records) ?? "";
            // Three-part change key. Example: the last call applied code X, draw 100 and 50
            // records. A call with the same code and draw but 51 records still refreshes because
            // the count differs, while an identical repeat call skips the rebuild. A null
            // LotteryCode is compared as empty so it matches the stored value.
            bool uiRefresh = !string.Equals(_lastAppliedUiLotteryCode, profile.LotteryCode ?? "", StringComparison.Ordinal)
                || !string.Equals(_lastAppliedUiDrawNumber, drawNo, StringComparison.Ordinal)
                || _lastAppliedUiRecordCount != records.Count;

            if (uiRefresh)
            {
                FillList(listRecords);
            }

            if (uiRefresh)
            {
                // The stats update receives a separate source subset from DailyStats, not the list
                // subset, together with the latest draw number.
                SetAllDrawRecords(records);
                UpdateTodayNumberStats(DailyStats.GetStatsSourceRecords(records), drawNo);
                // The key is stored only after the rebuild. If FillList or the stats update
                // throws, the next call still sees a change and tries again.
                _lastAppliedUiLotteryCode = profile.LotteryCode ?? "";
                _lastAppliedUiDrawNumber = drawNo;
                _lastAppliedUiRecordCount = records.Count;
            }

            SyncAiCaptureOnlyLatestDraw();
            bool settingsSyncCapturePredict = false;
            // The next-draw prediction restarts only when data actually changed, the dynamic
            // capture-only UI is in use, a prediction run is already active and an API key is
            // configured. The flag then appends a note to the status text.
            if (uiRefresh && IsDynamicCaptureOnlyUi() && _aiCaptureOnlyPredictRunning && IsSmartAiApiKeyConfigured())
            {
                KickAiCaptureOnlyPredictAfterNewDraw();
                settingsSyncCapturePredict = true;
            }

            int todayCount = todayRecords.Count;
            string statusMsg;
            if (syncedFromSite)
            {
                // An empty source label falls back to a generic text, and the chosen label is also
                // copied into the domain box.
                string src = string.IsNullOrEmpty(_lastFetchSourceLabel) ? "实时源" : _lastFetchSourceLabel;
                if (_domainBox != null) _domainBox.Text = src;
                statusMsg = string.Format(
                    "{0} 已从{1}同步：总共 {2} 期，今日07:00起 {3} 期，列表显示 {4} 期。{5}",
                    profile.Name, src, records.Count, todayCount, listRecords.Count,
                    BuildDrawSyncStatusSuffix(records, profile));
            }
            else if (!string.IsNullOrEmpty(fetchError))
            {
                // Error texts carrying any of these three markers are shown as they are, without
                // the sync-failed wrapper. Every reason string built by GetRemoteSkipReason
                // contains the first marker, so a skip reason passed in lands in this branch.
                if (fetchError.IndexOf("防封", System.StringComparison.Ordinal) >= 0
                    || fetchError.IndexOf("退避", System.StringComparison.Ordinal) >= 0
                    || fetchError.IndexOf("过频", System.StringComparison.Ordinal) >= 0)
                {
                    statusMsg = string.Format(
                        "{0} {1}，已显示本地数据库：总共 {2} 期，今日07:00起 {3} 期，列表 {4} 期。{5}",
                        profile.Name, fetchError, records.Count, todayCount, listRecords.Count,
                        BuildDrawSyncStatusSuffix(records, profile));
                }
                else
                {
                    // Any other error is wrapped in a sync-failed message that still reports the
                    // counts from the local database.
                    statusMsg = string.Format(
                        "{0} 同步失败({1})，已显示本地数据库：总共 {2} 期，今日07:00起 {3} 期，列表 {4} 期。{5}",
                        profile.Name, fetchError, records.Count, todayCount, listRecords.Count,
                        BuildDrawSyncStatusSuffix(records, profile));
                }
            }
            else
            {
                // Neither a remote sync nor an error: the records are reported as a plain update.
                statusMsg = string.Format(
                    "{0} 已更新：总共 {1} 期，今日07:00起 {2} 期，列表显示 {3} 期。{4}",
                    profile.Name, records.Count, todayCount, listRecords.Count,
                    BuildDrawSyncStatusSuffix(records, profile));
            }

            if (_statusLabel != null)
            {
                // GetAiCapturePeriodCount supplies the number of recent draws named in the
                // appended prediction note.
                _statusLabel.Text = settingsSyncCapturePredict
                    ? statusMsg + " · 已按近" + GetAiCapturePeriodCount() + "期推算下一期"
                    : statusMsg;
            }

            if (_autoRefreshBox != null && _autoRefreshBox.Checked)
            {
                // While auto refresh is ticked, scheduling is recomputed from the records on every
                // call, even when uiRefresh is false.
                ScheduleNextAutoRefresh(records);
            }

            if (uiRefresh)
            {
                // Open output-query windows are rebuilt only when the change key moved.
                RefreshOutputQueryPageIfVisible();
            }
        }

        /// <summary>
        /// Does nothing unless at least one output-query window is open and visible. Otherwise it
        /// reloads the window-to-tab bindings from settings, then rebuilds every visible window.
        /// </summary>
        private void RefreshOutputQueryPageIfVisible()
        {
            if (!HasOpenOutputQueryForms())
            {
                return;
            }
            SyncOutputQueryTabBindings();
            RefreshOutputQueryFormsWithTabSwitch();
        }

        /// <summary>
        /// Checks three window slots. A slot counts only when its open flag is set and its form
        /// exists, is not disposed and is visible, so if every open form is hidden the result is
        /// false.
        /// </summary>
        private bool HasOpenOutputQueryForms()
        {
            for (int i = 0; i < 3; i++)
            {
                if (!_outputQueryFormsOpen[i])
                {
                    continue;
                }
                OutputQueryForm f = _outputQueryForms[i];
                if (f != null && !f.IsDisposed && f.Visible)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies each window's tab index from settings into _outputQueryTabBindings and maps
        /// anything outside 0..14 to -1, which later means an unbound, empty window. Example: a
        /// stored 15 or -3 becomes -1, while a stored 4 stays 4.
        /// </summary>
        private void SyncOutputQueryTabBindings()
        {
            EnsureOutputQueryWindowTabSettings();
            for (int w = 0; w < 3; w++)
            {
                int idx = _appSettings.OutputQueryWindowTabs[w];
                if (idx < 0 || idx >= 15)
                {
                    idx = -1;
                }
                _outputQueryTabBindings[w] = idx;
            }
        }

        /// <summary>
        /// Guarantees a settings object and a three-entry tab array before they are indexed. A
        /// missing or wrongly sized array is replaced wholesale by the defaults, discarding any
        /// stored entries.
        /// </summary>
        private void EnsureOutputQueryWindowTabSettings()
        {
            if (_appSettings == null)
            {
                _appSettings = new AppSettings();
            }
            if (_appSettings.OutputQueryWindowTabs == null || _appSettings.OutputQueryWindowTabs.Length != 3)
            {
                _appSettings.OutputQueryWindowTabs = AppSettings.CreateDefaultOutputQueryWindowTabs();
            }
        }

        /// <summary>
        /// For each visible window, the shared function-query combo is switched to that window's
        /// bound tab before that window's rows are built. The user's tab is captured first and
        /// restored in finally, so the main view ends on its original tab even if building rows
        /// throws. Without the position section there is nothing to switch, so the method returns
        /// at once.
        /// </summary>
        private void RefreshOutputQueryFormsWithTabSwitch()
        {
            if (_positionSection == null)
            {
                return;
            }
            int restoreTab = GetFunctionQueryComboIndex();
            try
            {
                for (int w = 0; w < 3; w++)
                {
                    if (!_outputQueryFormsOpen[w])
                    {
                        continue;
                    }
                    OutputQueryForm f = _outputQueryForms[w];
                    if (f == null || f.IsDisposed || !f.Visible)
                    {
                        continue;
                    }
                    int wantTab = _outputQueryTabBindings[w];
                    // No switch is made when the combo already shows the wanted tab or the window
                    // is unbound (-1).
                    if (wantTab >= 0 && GetFunctionQueryComboIndex() != wantTab)
                    {
                        ApplyFunctionQueryTabIndex(_positionSection, wantTab);
                    }
                    // The title is looked up only for an index inside the tab-name array; any
                    // other index, including -1, gives a blank title.
                    string title = wantTab >= 0 && wantTab < StatsFunctionQueryTabNames.Length
                        ? StatsFunctionQueryTabNames[wantTab]
                        : "";
                    f.SetTabTitle(title);
                    // Unbound windows get placeholder rows instead of query output.
                    f.SetRows(wantTab >= 0 ? BuildOutputQueryRows(wantTab) : BuildEmptyOutputQueryRows());
                }
            }
            finally
            {
                if (GetFunctionQueryComboIndex() != restoreTab)
                {
                    ApplyFunctionQueryTabIndex(_positionSection, restoreTab);
                }
            }
        }

        /// <summary>
        /// Builds ten placeholder rows numbered 1 to 10 with every other column blank, used for
        /// windows that have no bound tab.
        /// </summary>
        private List<OutputQueryRowData> BuildEmptyOutputQueryRows()
        {
            List<OutputQueryRowData> rows = new List<OutputQueryRowData>();
            for (int i = 0; i < 10; i++)
            {
                rows.Add(new OutputQueryRowData
                {
                    PositionText = (i + 1).ToString(),
                    IssueCountText = "",
                    SortedNumbersText = "",
                    HideCountText = "",
                    NumbersText = ""
                });
            }
            return rows;
        }

        /// <summary>
        /// Returns null when a remote request may go ahead; otherwise it returns a reason for
        /// display. The checks run in this order: the backoff window (non-forced only), the manual
        /// cooldown (forced only, after which a forced call returns), cache freshness, and then the
        /// minimum poll interval. The fast modes (the dynamic capture-only UI or client-B rules)
        /// shrink both intervals to one second. The timestamps are read here, not set.
        /// </summary>
        private string GetRemoteSkipReason(bool force, ProfileConfig profile, List<DrawRecord> records)
        {
            bool fastRefresh = IsDynamicCaptureOnlyUi() || UseClientBSchemeRules();
            if (!force && DateTime.Now < _nextRemoteAttempt)
            {
                // The remaining seconds are truncated and floored at 1, so 0.3 s left still reads
                // as 1 second.
                return "退避中(" + Math.Max(1, (int)(_nextRemoteAttempt - DateTime.Now).TotalSeconds) + "秒，防封IP)";
            }
            if (force)
            {
                if (_lastManualRefresh != DateTime.MinValue)
                {
                    double elapsed = (DateTime.Now - _lastManualRefresh).TotalSeconds;
                    // Example: in a fast mode with a manual refresh 0.4 s ago, manualMin is 1.0,
                    // elapsed is below it, and the message shows Max(1, (int)0.6) = 1 second.
                    double manualMin = fastRefresh ? 1.0 : ManualRefreshCooldownSeconds;
                    if (elapsed < manualMin)
                    {
                        return "刷新过频(" + Math.Max(1, (int)(manualMin - elapsed)) + "秒后可再试，防封IP)";
                    }
                }
                // A forced refresh outside the cooldown is never held back by backoff, cache
                // freshness or the poll interval.
                return null;
            }
            // Automatic polls skip the request while the cache already covers the latest scheduled
            // draw.
            if (IsCacheFreshEnough(records, profile))
            {
                return "缓存仍新(跳过请求，防封IP)";
            }
            // MinValue means no earlier attempt, so there is no interval to enforce.
            if (_lastRemoteAttempt != DateTime.MinValue)
            {
                double since = (DateTime.Now - _lastRemoteAttempt).TotalSeconds;
                double pollMin = fastRefresh ? 1.0 : MinRemoteIntervalSeconds;
                if (since < pollMin)
                {
                    return "请求过频(" + Math.Max(1, (int)(pollMin - since)) + "秒后，防封IP)";
                }
            }
            return null;
        }

        /// <summary>
        /// The cache counts as fresh only when schedule records exist, a remote sync has happened,
        /// ShouldPollRemoteForNewDraw does not ask for a poll, and the last sync is at or after the
        /// latest draw time. Any missing piece returns false, which lets the poll proceed. The
        /// records are first replaced by the result of ResolveDrawScheduleRecords, and every check
        /// uses that result.
        /// </summary>
        private bool IsCacheFreshEnough(List<DrawRecord> records, ProfileConfig profile)
        {
            records = ResolveDrawScheduleRecords(records);
            if (records == null || records.Count <= 0 || _lastRemoteSync == DateTime.MinValue)
            {
                return false;
            }
            if (ShouldPollRemoteForNewDraw(records, profile))
            {
                return false;
            }
            DateTime latest = GetLatestDrawTime(records);
            if (latest == DateTime.MinValue)
            {
                return false;
            }
            // Example: with the latest draw at 12:00, a sync at 12:01 is fresh and a sync at 11:59
            // is not.
            return _lastRemoteSync >= latest;
        }

        /// <summary>
        /// Increments the shared failure counter, which this method only ever raises, and pushes
        /// _nextRemoteAttempt forward; GetRemoteSkipReason enforces that time for non-forced
        /// requests. Callers pass 0 when the exception carried no HTTP response.
        /// </summary>
        private void RegisterRemoteFailure(int statusCode)
        {
            _remoteFailureCount++;
            if (IsDynamicCaptureOnlyUi() || UseClientBSchemeRules())
            {
                // Fast modes use a flat delay regardless of the counter: 5 s after HTTP 429 and 1
                // s for anything else.
                int sec = statusCode == 429 ? 5 : 1;
                _nextRemoteAttempt = DateTime.Now.AddSeconds(sec);
                return;
            }
            int retrySeconds = RemoteRetryBaseSeconds;
            if (statusCode == 429)
            {
                // For 429 the delay doubles with each failure up to a 16x multiplier. Counts 1, 2,
                // 3, 4 and 5+ give 1, 2, 4, 8 and 16 times the base, capped at
                // RemoteRetryMaxSeconds.
                int mult = 1 << Math.Min(_remoteFailureCount - 1, 4);
                retrySeconds = Math.Min(RemoteRetryMaxSeconds, RemoteRetryBaseSeconds * mult);
            }
            else if (_remoteFailureCount > 1)
            {
                // Other failures grow linearly: the first waits the base and the third waits three
                // times the base, again capped at the maximum.
                retrySeconds = Math.Min(RemoteRetryMaxSeconds, RemoteRetryBaseSeconds * _remoteFailureCount);
            }
            _nextRemoteAttempt = DateTime.Now.AddSeconds(retrySeconds);
        }

        /// <summary>
        /// Fetches the cache JSON from two sources in turn. It returns the first non-blank body, or
        /// null with error set. Fast modes try OpenLotteryFetcher first and SiteLotteryFetcher
        /// second, passing true; the normal mode reverses the order and passes false. v5Failure
        /// keeps the first source's failure text for reporting if the second also yields nothing,
        /// and _lastFetchSourceLabel changes only on success. A fetch in which both sources throw
        /// WebException advances the failure counter twice.
        /// </summary>
        private string FetchRemoteSafe(ProfileConfig profile, out string error)
        {
            error = null;
            string v5Failure = null;
            if (IsDynamicCaptureOnlyUi() || UseClientBSchemeRules())
            {
                try
                {
                    string body = OpenLotteryFetcher.FetchCacheJson(profile, true);
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        _lastFetchSourceLabel = "api68备用";
                        return body;
                    }
                }
                catch (WebException vex)
                {
                    v5Failure = DescribeWebError(vex);
                    HttpWebResponse vhr = vex.Response as HttpWebResponse;
                    RegisterRemoteFailure(vhr != null ? (int)vhr.StatusCode : 0);
                }
                catch (Exception vex)
                {
                    v5Failure = vex.Message;
                }
                try
                {
                    string body = SiteLotteryFetcher.FetchCacheJson(profile, true);
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        // A profile without a domain gets a fixed fallback label.
                        _lastFetchSourceLabel = profile.Domain ?? "91600.vip";
                        return body;
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse hr = ex.Response as HttpWebResponse;
                    int code = hr != null ? (int)hr.StatusCode : 0;
                    RegisterRemoteFailure(code);
                    // The second source's HTTP description wins; the first source's failure is
                    // used only when that description is empty.
                    error = DescribeWebError(ex);
                    if (string.IsNullOrEmpty(error))
                    {
                        error = v5Failure;
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    // For non-HTTP exceptions, the first source's failure text is preferred over
                    // the second source's message.
                    error = string.IsNullOrEmpty(v5Failure) ? ex.Message : v5Failure;
                    return null;
                }
                // Reached when the second source returned blank, whether the first returned blank
                // or threw.
                error = string.IsNullOrEmpty(v5Failure) ? "实时源暂无数据" : v5Failure;
                return null;
            }

            try
            {
                string body = SiteLotteryFetcher.FetchCacheJson(profile, false);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    _lastFetchSourceLabel = profile.Domain ?? "91600.vip";
                    return body;
                }
            }
            catch (WebException ex)
            {
                v5Failure = DescribeWebError(ex);
                HttpWebResponse hr = ex.Response as HttpWebResponse;
                int code = hr != null ? (int)hr.StatusCode : 0;
                RegisterRemoteFailure(code);
            }
            catch (Exception ex)
            {
                v5Failure = ex.Message;
            }

            try
            {
                string body = OpenLotteryFetcher.FetchCacheJson(profile, false);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    _lastFetchSourceLabel = "api68备用";
                    // When the primary failure mentions Cookie, the backup body is returned with
                    // error also set, so a caller can receive both a body and a non-null error.
                    if (!string.IsNullOrEmpty(v5Failure)
                        && v5Failure.IndexOf("Cookie", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        error = v5Failure + "，已改用备用源";
                    }
                    return body;
                }
            }
            catch (WebException ex)
            {
                error = DescribeWebError(ex);
                HttpWebResponse hr = ex.Response as HttpWebResponse;
                int code = hr != null ? (int)hr.StatusCode : 0;
                RegisterRemoteFailure(code);
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            // Both sources gave no usable body, and the second call did not throw.
            error = string.IsNullOrEmpty(v5Failure) ? "实时源暂无数据" : v5Failure;
            return null;
        }

        /// <summary>
        /// Formats an HTTP failure as the status code plus the server's description, for example
        /// "404 Not Found". Without a response, as with timeouts or name-resolution failures, the
        /// exception message is used.
        /// </summary>
        private static string DescribeWebError(WebException ex)
        {
            HttpWebResponse hr = ex.Response as HttpWebResponse;
            if (hr != null)
            {
                return ((int)hr.StatusCode) + " " + hr.StatusDescription;
            }
            return ex.Message;
        }

        /// <summary>
        /// Posts a JSON object holding the access token, lottery code and payload to the configured
        /// server URL; with no URL set it does nothing. Token and code are escaped inside quoted
        /// literals, while the payload is inserted through JsonHelper.Quote without quotes of its
        /// own. The call is synchronous with a 15 s timeout, so it blocks the calling thread, and
        /// every failure is swallowed.
        /// </summary>
        private void ReportServer(string payload, string code)
        {
            if (_appSettings == null || String.IsNullOrEmpty(_appSettings.ServerUrl))
            {
                return;
            }
            string json = "{\"access_token\":\"" + JsonHelper.Escape(_appSettings.AccessToken)
                + "\",\"lottery_code\":\"" + JsonHelper.Escape(code)
                + "\",\"payload\":" + JsonHelper.Quote(payload) + "}";
            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(_appSettings.ServerUrl);
                req.Method = "POST";
                req.Timeout = 15000;
                req.ContentType = "application/json;charset=UTF-8";
                byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
                // ContentLength must equal the UTF-8 byte count, not the string length; the two
                // differ for non-ASCII text.
                req.ContentLength = data.Length;
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                // GetResponse completes the request and throws WebException for error statuses.
                // The response is disposed at once without being read.
                using (req.GetResponse()) { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skipping cloud login together with the dynamic capture-only UI counts as allowed;
        /// otherwise the last applied licence status decides.
        /// </summary>
        private bool IsClientLicenseAllowed()
        {
            if (_appSettings != null && _appSettings.SkipCloudLogin && _appSettings.UiDynamicCaptureOnly)
            {
                return true;
            }
            return _licenseAllowed;
        }

        /// <summary>
        /// Applies the locally cached status synchronously, then starts an online check whose
        /// result arrives later on the UI thread.
        /// </summary>
        private void RefreshClientLicenseStatus()
        {
            ApplyCachedClientLicenseStatus();
            BeginRefreshClientLicenseOnline();
        }

        /// <summary>
        /// Missing settings are treated as allowed. Otherwise the client id is ensured, stored in
        /// settings and persisted to disk, and then LicenseService.Resolve is called with an empty
        /// base URL and false. Its result is applied.
        /// </summary>
        private void ApplyCachedClientLicenseStatus()
        {
            if (_appSettings == null)
            {
                _licenseAllowed = true;
                return;
            }
            string clientId = UsageReporter.EnsureClientId(_appSettings.UsageClientId);
            _appSettings.UsageClientId = clientId;
            PersistUsageClientId(clientId);
            LicenseStatus cached = LicenseService.Resolve(_rootDir, "", clientId, false);
            ApplyClientLicenseStatus(cached);
        }

        /// <summary>
        /// Keeps online licence checks to one at a time. CompareExchange flips
        /// _licenseOnlineRefreshBusy from 0 to 1, and a caller that finds it already at 1 returns,
        /// so timer ticks during a slow check are dropped. The root directory and settings are
        /// captured before queuing, and the worker resolves the base URL and status from those
        /// copies. The flag is cleared in finally whether Resolve succeeds or throws, and a
        /// non-null result is marshalled back with BeginInvoke, whose failures are swallowed.
        /// </summary>
        private void BeginRefreshClientLicenseOnline()
        {
            if (_appSettings == null || IsDisposed)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref _licenseOnlineRefreshBusy, 1, 0) != 0)
            {
                return;
            }
            string rootDir = _rootDir;
            AppSettings settingsSnapshot = _appSettings;
            string clientId = UsageReporter.EnsureClientId(settingsSnapshot.UsageClientId);
            ThreadPool.QueueUserWorkItem(delegate
            {
                LicenseStatus fresh = null;
                try
                {
                    string baseUrl = MonitorConfigResolver.Resolve(rootDir, settingsSnapshot);
                    fresh = LicenseService.Resolve(rootDir, baseUrl, clientId, true);
                }
                catch
                {
                }
                finally
                {
                    Interlocked.Exchange(ref _licenseOnlineRefreshBusy, 0);
                }
                if (fresh == null || IsDisposed)
                {
                    return;
                }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        ApplyClientLicenseStatus(fresh);
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// The licence counts as allowed when the status does not require one or grants it. Losing
        /// the licence switches smart monitoring off in settings, and regaining it does not switch
        /// it back on. The status hint is updated every time. While the cloud login prompt is
        /// showing, the stats rows and smart monitor panel are left alone; otherwise they are
        /// redrawn only when the allowed state flips.
        /// </summary>
        private void ApplyClientLicenseStatus(LicenseStatus licenseStatus)
        {
            if (licenseStatus == null || IsDisposed)
            {
                return;
            }
            bool wasAllowed = _licenseAllowed;
            _licenseAllowed = !licenseStatus.Required || licenseStatus.Allowed;
            _licenseReason = licenseStatus.Reason ?? "";
            if (!_licenseAllowed && _appSettings != null && _appSettings.SmartMonitorEnabled)
            {
                _appSettings.SmartMonitorEnabled = false;
            }
            UpdateLicenseStatusHint();
            if (_cloudLoginPromptShowing)
            {
                return;
            }
            if (wasAllowed != _licenseAllowed)
            {
                RefreshAllStatsRows();
                UpdateSmartMonitorPanel();
            }
        }

        /// <summary>
        /// Creates the 30-second licence timer and attaches its handler once. Later calls only
        /// restart it, so repeated calls do not stack handlers.
        /// </summary>
        private void StartLicenseMonitor()
        {
            if (_licenseCheckTimer == null)
            {
                _licenseCheckTimer = new System.Windows.Forms.Timer();
                _licenseCheckTimer.Interval = 30000;
                _licenseCheckTimer.Tick += delegate { BeginRefreshClientLicenseOnline(); };
            }
            _licenseCheckTimer.Start();
        }

        /// <summary>
        /// When the licence is not allowed, prefixes the status label with the reason, or with a
        /// default message when the reason is blank. The marker check stops the prefix from being
        /// added twice: a label "A" becomes marker, reason, separator, "A", and a second call
        /// leaves it unchanged. An allowed licence leaves the label untouched, so an earlier prefix
        /// stays until the label is rewritten.
        /// </summary>
        private void UpdateLicenseStatusHint()
        {
            if (_statusLabel == null || _statusLabel.IsDisposed)
            {
                return;
            }
            if (_licenseAllowed)
            {
                return;
            }
            string reason = string.IsNullOrWhiteSpace(_licenseReason) ? "未激活，请联系管理员在后台点击「激活」" : _licenseReason;
            if (_statusLabel.Text.IndexOf("【授权】", StringComparison.Ordinal) < 0)
            {
                _statusLabel.Text = "【授权】" + reason + (_statusLabel.Text.Length > 0 ? "  |  " + _statusLabel.Text : "");
            }
        }

        /// <summary>
        /// Masks a stats row while unlicensed: the first ten cells become "--" and the sorted and
        /// hidden number boxes are cleared. The row's own grid is used, falling back to its
        /// section's grid. A missing grid or a row index outside the grid's rows leaves everything
        /// untouched, the boxes included.
        /// </summary>
        private void ApplyBlockedLicenseStatsRow(StatsRowUi row)
        {
            if (row == null)
            {
                return;
            }
            DataGridView grid = row.Grid ?? row.Section?.Grid;
            if (grid == null || row.RowIndex < 0 || row.RowIndex >= grid.Rows.Count)
            {
                return;
            }
            for (int col = 0; col < 10; col++)
            {
                grid.Rows[row.RowIndex].Cells[col].Value = "--";
            }
            grid.InvalidateRow(row.RowIndex);
            if (row.SortedNumbersBox != null)
            {
                row.SortedNumbersBox.Text = "";
            }
            if (row.HiddenNumbersBox != null)
            {
                row.HiddenNumbersBox.Text = "";
            }
        }

        /// <summary>
        /// Redraws every row of the position section; ApplyClientLicenseStatus calls it when the
        /// allowed state flips.
        /// </summary>
        private void RefreshAllStatsRows()
        {
            if (_positionSection?.Rows == null) return;
            foreach (StatsRowUi row in _positionSection.Rows)
            {
                UpdateStatsRow(row);
            }
        }

        /// <summary>
        /// Returns the cached verdict at once. The online check started here may change
        /// _licenseAllowed later, so the return value reflects only the cached status.
        /// </summary>
        private bool EnsureClientLicensed()
        {
            ApplyCachedClientLicenseStatus();
            BeginRefreshClientLicenseOnline();
            return _licenseAllowed;
        }

        /// <summary>
        /// Ensures the site URLs and a client id, and persists a newly generated id only when
        /// settings had none. The base URL is resolved on a pool thread, and the reporter is then
        /// built on the UI thread through BeginInvoke; a failure to invoke is swallowed.
        /// </summary>
        private void InitUsageReporter()
        {
            if (_appSettings == null)
            {
                return;
            }
            SiteConfigHelper.EnsureSiteUrls(_appSettings);
            string clientId = UsageReporter.EnsureClientId(_appSettings.UsageClientId);
            if (String.IsNullOrEmpty(_appSettings.UsageClientId))
            {
                _appSettings.UsageClientId = clientId;
                PersistUsageClientId(clientId);
            }
            string rootDir = _rootDir;
            AppSettings settingsSnapshot = _appSettings;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string usageBaseUrl = MonitorConfigResolver.Resolve(rootDir, settingsSnapshot);
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        ApplyUsageReporter(usageBaseUrl, clientId);
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Replaces the reporter on every call. An inactive reporter stops here, so no heartbeat
        /// starts and no start event is sent. The heartbeat timer is created and wired once and
        /// fires every 30 s, and app_start is tracked after it starts.
        /// </summary>
        private void ApplyUsageReporter(string usageBaseUrl, string clientId)
        {
            if (_appSettings == null || IsDisposed)
            {
                return;
            }
            _usageReporter = new UsageReporter(
                usageBaseUrl,
                _appSettings.AccessToken,
                clientId,
                _appSettings.UsageTelemetryEnabled);
            if (!_usageReporter.IsActive)
            {
                return;
            }
            if (_usageHeartbeatTimer == null)
            {
                _usageHeartbeatTimer = new System.Windows.Forms.Timer();
                _usageHeartbeatTimer.Interval = 30000;
                _usageHeartbeatTimer.Tick += delegate { TrackUsage("heartbeat"); };
            }
            _usageHeartbeatTimer.Start();
            TrackUsage("app_start");
        }

        /// <summary>
        /// Writes the client id into the settings file when the file exists and the id is
        /// non-empty. The text is edited by UpsertSettingsStringField, with usage_telemetry_enabled
        /// as its last argument, and written back atomically. Only the write is inside the try, so
        /// a failed write is ignored and the id stays only in memory.
        /// </summary>
        private void PersistUsageClientId(string clientId)
        {
            if (!File.Exists(_settingsPath) || String.IsNullOrEmpty(clientId))
            {
                return;
            }
            string content = File.ReadAllText(_settingsPath, System.Text.Encoding.UTF8);
            UpsertSettingsStringField(ref content, "usage_client_id", clientId, "usage_telemetry_enabled");
            try
            {
                AtomicFileIo.WriteAllTextAtomic(_settingsPath, content, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a usage event with the current profile's name and lottery code, both blank when
        /// there is no profile. A negative tabIndex means the combo's current tab, and a missing
        /// tabName is looked up from the tab-name array when the index is in range. A null name or
        /// detail is sent as an empty string, and nothing is sent without a reporter or an event
        /// type.
        /// </summary>
        private void TrackUsage(string eventType, int tabIndex = -1, string tabName = null, string detail = null)
        {
            if (_usageReporter == null || String.IsNullOrEmpty(eventType))
            {
                return;
            }
            ProfileConfig profile = CurrentProfile();
            string profileName = profile != null ? (profile.Name ?? "") : "";
            string lotteryCode = profile != null ? (profile.LotteryCode ?? "") : "";
            if (tabIndex < 0)
            {
                tabIndex = GetFunctionQueryComboIndex();
            }
            if (String.IsNullOrEmpty(tabName) && tabIndex >= 0 && tabIndex < StatsFunctionQueryTabNames.Length)
            {
                tabName = StatsFunctionQueryTabNames[tabIndex];
            }
            _usageReporter.Report(eventType, profileName, lotteryCode, tabIndex, tabName ?? "", detail ?? "");
        }

        /// <summary>
        /// Stores the records as the display set even when the list view is missing or hidden,
        /// since the highlight code reads _listDisplayRecords rather than the control. A hidden
        /// left panel only clears the control. Otherwise each item shows the draw number and time
        /// and carries its record in Tag for GetSelectedListRecord, with BeginUpdate and EndUpdate
        /// batching the redraw.
        /// </summary>
        private void FillList(List<DrawRecord> records)
        {
            _listDisplayRecords = records ?? new List<DrawRecord>();
            if (_listView == null)
            {
                return;
            }
            if (_leftPanel != null && !_leftPanel.Visible)
            {
                _listView.BeginUpdate();
                _listView.Items.Clear();
                _listView.EndUpdate();
                return;
            }
            _listView.BeginUpdate();
            _listView.Items.Clear();
            foreach (DrawRecord record in _listDisplayRecords)
            {
                ListViewItem item = new ListViewItem(record.DrawNumber) { Tag = record };
                item.ImageIndex = 0;
                item.SubItems.Add(FormatListTime(record));
                item.SubItems.Add("");
                _listView.Items.Add(item);
            }
            _listView.EndUpdate();
            AdjustListColumns();
            // Clearing the items drops the old selection, so after a refill the first row becomes
            // selected.
            if (_listView.Items.Count > 0 && _listView.SelectedIndices.Count == 0)
            {
                _listView.Items[0].Selected = true;
            }
            TryEnsureListStickyOnListUpdate();
        }

        private bool IsLinkedNumberQueryActive()
        {
            return _positionSection != null
                && _positionSection.FunctionQueryCombo != null
                && IsLinkedNumberQueryComboIndex(_positionSection.FunctionQueryCombo.SelectedIndex);
        }

        private bool IsChaseNumberQueryActive()
        {
            return _positionSection != null
                && _positionSection.FunctionQueryCombo != null
                && IsChaseNumberQueryComboIndex(_positionSection.FunctionQueryCombo.SelectedIndex);
        }

        /// <summary>
        /// Rebuilds both highlight sets from scratch on every call. Linked mode collects each
        /// number-row ball inside the lottery's range and widens the record window from the issue
        /// boxes. Chase mode collects pattern cells for each valid number pair over the first
        /// listed records. The window starts at 120, and in linked mode Math.Max lets it only grow.
        /// With neither mode active, the sets are just cleared and the list repainted.
        /// </summary>
        private void RefreshQueryListHighlight()
        {
            _linkedQueryHighlightNumbers.Clear();
            _linkedQueryHighlightCells.Clear();
            bool linked = IsLinkedNumberQueryActive();
            bool chase = IsChaseNumberQueryActive();
            if (!linked && !chase)
            {
                if (_listView != null)
                {
                    _listView.Invalidate();
                }
                return;
            }

            ProfileConfig profile = CurrentProfile();
            string lotteryCode = profile != null ? profile.LotteryCode : "";
            int minN = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxN = StatsAnalysis.MaxBallNumber(lotteryCode);
            int listLimit = 120;

            if (_numberQuerySection != null)
            {
                foreach (StatsRowUi row in _numberQuerySection.Rows)
                {
                    if (row.Mode != StatsRowMode.Number || row.NumberBox == null)
                    {
                        continue;
                    }
                    if (linked)
                    {
                        int num = ReadIssueText(row.NumberBox, 0, minN, maxN);
                        if (num >= minN && num <= maxN)
                        {
                            _linkedQueryHighlightNumbers.Add(num);
                        }
                        if (row.IssueBox != null)
                        {
                            // Example: issue boxes reading 50 and 200 leave listLimit at 200,
                            // while a single box reading 80 keeps it at 120.
                            listLimit = Math.Max(listLimit, ReadIssueText(row.IssueBox, listLimit, 1, 9999));
                        }
                    }
                    else if (chase && _listDisplayRecords != null && _listDisplayRecords.Count > 0)
                    {
                        int n1;
                        int n2;
                        if (TryReadChaseQueryPair(row, lotteryCode, out n1, out n2))
                        {
                            // In chase mode each row uses its own count, which may be below 120. A
                            // box reading 30 with 500 listed records takes the first 30; with only
                            // 20 records it takes 20.
                            int take = Math.Min(
                                row.IssueBox != null
                                    ? ReadIssueText(row.IssueBox, listLimit, 1, 9999)
                                    : listLimit,
                                _listDisplayRecords.Count);
                            List<DrawRecord> chaseRecords = _listDisplayRecords.GetRange(0, take);
                            StatsAnalysis.CollectChasePatternCells(
                                chaseRecords, n1, n2, lotteryCode, _linkedQueryHighlightCells, 0);
                        }
                    }
                }
            }

            // Linked mode also widens the window from the visible issue boxes of function rows on
            // the position section's second grid. It then collects streak cells for every selected
            // number over the same first records.
            if (linked)
            {
                if (_positionSection != null)
                {
                    foreach (StatsRowUi row in _positionSection.Rows)
                    {
                        if (row.Mode == StatsRowMode.Function
                            && row.Grid == _positionSection.SecondGrid
                            && row.IssueBox != null
                            && row.IssueBox.Visible)
                        {
                            listLimit = Math.Max(listLimit, ReadIssueText(row.IssueBox, listLimit, 1, 9999));
                        }
                    }
                }
                if (_listDisplayRecords != null && _listDisplayRecords.Count > 0)
                {
                    int take = Math.Min(listLimit, _listDisplayRecords.Count);
                    List<DrawRecord> linkedRecords = _listDisplayRecords.GetRange(0, take);
                    foreach (int num in _linkedQueryHighlightNumbers)
                    {
                        StatsAnalysis.CollectLinkedStreakCells(
                            linkedRecords,
                            num,
                            lotteryCode,
                            _linkedQueryHighlightCells,
                            0);
                    }
                }
            }

            if (_listView != null)
            {
                _listView.Invalidate();
            }
            // Chase mode also repaints every stats grid, not just the list.
            if (chase)
            {
                InvalidateStatsGrids();
            }
        }

        private void InvalidateStatsGrids()
        {
            if (_statsSections == null)
            {
                return;
            }
            foreach (StatsSectionUi sec in _statsSections)
            {
                if (sec.Grid != null)
                {
                    sec.Grid.Invalidate();
                }
                if (sec.SecondGrid != null)
                {
                    sec.SecondGrid.Invalidate();
                }
            }
        }

        /// <summary>
        /// Cells are keyed as listIndex * 100 + position, so list row 3 at position 7 is 307;
        /// distinct keys rely on positions staying below 100. A negative ballNum is never
        /// highlighted.
        /// </summary>
        private bool IsQueryListBallHighlighted(int listIndex, int position, int ballNum, string lotteryCode)
        {
            if (ballNum < 0)
            {
                return false;
            }
            return (IsLinkedNumberQueryActive() || IsChaseNumberQueryActive())
                && _linkedQueryHighlightCells.Contains(((long)listIndex) * 100L + position);
        }

        /// <summary>
        /// Searches every section and row in turn for the row bound to this grid and row index.
        /// Returns null when nothing matches or the inputs are invalid.
        /// </summary>
        private StatsRowUi GetStatsRowForGrid(DataGridView grid, int rowIndex)
        {
            if (grid == null || rowIndex < 0 || _statsSections == null)
            {
                return null;
            }
            foreach (StatsSectionUi section in _statsSections)
            {
                foreach (StatsRowUi row in section.Rows)
                {
                    if (row.Grid == grid && row.RowIndex == rowIndex)
                    {
                        return row;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Decides, by the current tab, whether ballNum is highlighted in a stats-grid row. Chase
        /// tabs match either ball of a number row's valid pair. Linked tabs compare with the row's
        /// chosen number: the number box for number rows, or the position box (default row index +
        /// 1) for function rows. Dynamic tabs are handled below, and any other tab highlights
        /// nothing.
        /// </summary>
        private bool IsStatsGridBallHighlighted(DataGridView grid, int rowIndex, int ballNum)
        {
            if (ballNum < 0 || grid == null)
            {
                return false;
            }
            int tab = GetFunctionQueryComboIndex();
            StatsRowUi row = GetStatsRowForGrid(grid, rowIndex);
            if (row == null)
            {
                return false;
            }

            ProfileConfig profile = CurrentProfile();
            string lotteryCode = profile != null ? profile.LotteryCode : "";
            int minN = StatsAnalysis.MinBallNumber(lotteryCode);
            int maxN = StatsAnalysis.MaxBallNumber(lotteryCode);

            if (IsChaseNumberQueryComboIndex(tab))
            {
                if (row.Mode != StatsRowMode.Number)
                {
                    return false;
                }
                int n1;
                int n2;
                if (!TryReadChaseQueryPair(row, lotteryCode, out n1, out n2))
                {
                    return false;
                }
                return ballNum == n1 || ballNum == n2;
            }

            if (IsLinkedNumberQueryComboIndex(tab))
            {
                int selected;
                if (row.Mode == StatsRowMode.Number)
                {
                    selected = ReadIssueText(row.NumberBox, 0, minN, maxN);
                }
                else if (row.Mode == StatsRowMode.Function)
                {
                    selected = ReadIssueText(row.PositionBox, row.RowIndex + 1, minN, maxN);
                }
                else
                {
                    return false;
                }
                return ballNum == selected;
            }

            if (IsDynamicNumberQueryComboIndex(tab))
            {
                // On a dynamic tab, the preferred center is the digit at DynamicCenterDigitIndex
                // of the eight-character displayed code, used only when it parses to a positive
                // ball. A code of another length or an index outside 0..7 skips this step.
                string displayedEight = row.DynamicDisplayedEightCodes;
                if (!string.IsNullOrEmpty(displayedEight) && displayedEight.Length == 8
                    && row.DynamicCenterDigitIndex >= 0 && row.DynamicCenterDigitIndex < displayedEight.Length)
                {
                    int bd;
                    if (TryParseFunctionBallDigit(displayedEight[row.DynamicCenterDigitIndex].ToString(), out bd) && bd > 0)
                    {
                        return ballNum == bd;
                    }
                }
                // Otherwise the stored last center is used. If that is not positive, the center is
                // the latest record's ball at the row's position: row index + 1 by default, or the
                // visible position box read within 1..MaxPosition. Example: row index 2 without a
                // visible box uses position 3.
                int dyCenter = row.DynamicLastCenter;
                if (dyCenter <= 0)
                {
                    int dyPos = row.RowIndex + 1;
                    if (row.PositionBox != null && row.PositionBox.Visible)
                    {
                        dyPos = ReadIssueText(
                            row.PositionBox,
                            dyPos,
                            1,
                            StatsAnalysis.MaxPosition(lotteryCode));
                    }
                    dyCenter = GetLatestBallAtPosition(GetStatsQueryRecords(), dyPos, lotteryCode);
                }
                return dyCenter > 0 && ballNum == dyCenter;
            }

            return false;
        }

        private bool IsRecentNumberQueryActive()
        {
            return _positionSection != null
                && _positionSection.FunctionQueryCombo != null
                && IsRecentNumberQueryComboIndex(_positionSection.FunctionQueryCombo.SelectedIndex);
        }

        /// <summary>
        /// A selection change only matters on the recent-number tab, which anchors its records on
        /// the selected draw.
        /// </summary>
        private void ListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsRecentNumberQueryActive())
            {
                UpdateRecentQueryFromListSelection();
            }
        }

        private DrawRecord GetSelectedListRecord()
        {
            if (_listView == null || _listView.SelectedItems.Count == 0)
            {
                return null;
            }
            return _listView.SelectedItems[0].Tag as DrawRecord;
        }

        /// <summary>
        /// Gives the 1-based index of the selected item, or 0 when nothing is selected; for
        /// example, the third row gives 3.
        /// </summary>
        private int GetSelectedListIndex()
        {
            if (_listView == null || _listView.SelectedIndices.Count == 0)
            {
                return 0;
            }
            return _listView.SelectedIndices[0] + 1;
        }

        /// <summary>
        /// Anchor for recent-number queries: the selected list record if there is one. Otherwise it
        /// takes the list record at row index + 1 for number and function rows alike, or index 1
        /// for other or null rows.
        /// </summary>
        private DrawRecord GetRecentQueryRecord(StatsRowUi row)
        {
            DrawRecord selected = GetSelectedListRecord();
            if (selected != null)
            {
                return selected;
            }
            int index = 1;
            if (row != null && row.Mode == StatsRowMode.Number)
            {
                index = row.RowIndex + 1;
            }
            else if (row != null && row.Mode == StatsRowMode.Function)
            {
                index = row.RowIndex + 1;
            }
            return GetListRecordByIndex(index);
        }

        /// <summary>
        /// Returns up to 120 stats records starting at the first record whose draw number exactly
        /// equals the anchor's. Without an anchor, or when its draw number is not in the source,
        /// StatsAnalysis.TakeIssues supplies 120 from the source instead. Example: an anchor at
        /// index 5 of 200 records gives indexes 5 to 124, and one at index 150 gives the last 50.
        /// </summary>
        private List<DrawRecord> GetRecentQueryRecordsForRow(StatsRowUi row)
        {
            List<DrawRecord> source = GetStatsQueryRecords();
            if (source == null || source.Count == 0)
            {
                return new List<DrawRecord>();
            }
            int maxIssues = 120;
            DrawRecord anchor = GetRecentQueryRecord(row);
            if (anchor == null || string.IsNullOrEmpty(anchor.DrawNumber))
            {
                return StatsAnalysis.TakeIssues(source, maxIssues);
            }
            int startIndex = -1;
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i].DrawNumber == anchor.DrawNumber)
                {
                    startIndex = i;
                    break;
                }
            }
            if (startIndex < 0)
            {
                return StatsAnalysis.TakeIssues(source, maxIssues);
            }
            List<DrawRecord> result = new List<DrawRecord>();
            for (int i = startIndex; i < source.Count; i++)
            {
                if (result.Count >= maxIssues)
                {
                    break;
                }
                result.Add(source[i]);
            }
            return result;
        }

        /// <summary>
        /// Redraws every row in every stats section, not only the recent-query rows, and only while
        /// the recent-number tab is active.
        /// </summary>
        private void UpdateRecentQueryFromListSelection()
        {
            if (!IsRecentNumberQueryActive())
            {
                return;
            }
            foreach (StatsSectionUi section in _statsSections)
            {
                foreach (StatsRowUi row in section.Rows)
                {
                    UpdateStatsRow(row);
                }
            }
        }
    }
}
