/*
 * Builds the main window's toolbar, draw list and status bar, loads settings into them, and drives
 * the draw-data refresh cycle. BuildUi must run before LoadSettings, because LoadSettings writes
 * into the combo box, check box, status label and left panel that BuildUi creates. RefreshData
 * loads records from the local draw store and may fetch remote data on a pool thread. It marshals
 * the merged result back with BeginInvoke. The _busy flag spans the whole cycle, including the
 * remote part, and every finished cycle calls ScheduleNextAutoRefresh, which sets the Forms
 * timer's interval from the latest draw time. A separate background update check and
 * window-geometry persistence run alongside.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Automation;
namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Creates every control and wires its handlers. The form-level panels are added Fill first
        /// and status strip last. WinForms docks the last-added control first, so the status strip,
        /// toolbar and left panel claim their edges and the right panel fills what is left.
        /// </summary>
        private void BuildUi()
        {
            _topToolbarPanel = new Panel { Dock = DockStyle.Top, Height = 42 };
            Panel top = _topToolbarPanel;
            top.Controls.Add(new Label { Text = "玩法", AutoSize = true, Location = new Point(12, 12) });
            _profileCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Location = new Point(48, 8) };
            // Fires whenever SelectedIndex is set, including the programmatic set in LoadSettings.
            _profileCombo.SelectedIndexChanged += delegate { OnProfileChanged(); };
            top.Controls.Add(_profileCombo);
            _refreshBtn = new Button { Text = "刷新", Location = new Point(180, 6), Size = new Size(60, 26) };
            _refreshBtn.Click += delegate { TrackUsage("manual_refresh"); RefreshData(true); };
            top.Controls.Add(_refreshBtn);
            top.Controls.Add(new Label { Text = "域名", AutoSize = true, Location = new Point(252, 12) });
            // Read-only display; RefreshData rewrites the same text at the start of each refresh.
            _domainBox = new TextBox { Location = new Point(288, 8), Width = 120, ReadOnly = true, Text = "实时同步" };
            top.Controls.Add(_domainBox);
            _listToggleBtn = new Button { Text = "显示", Location = new Point(414, 6), Size = new Size(50, 26) };
            _listToggleBtn.Click += delegate { ToggleLatestDrawList(); };
            top.Controls.Add(_listToggleBtn);
            // Starts hidden; when clicked, it opens the configured login URL only if settings are
            // loaded and the URL is non-empty.
            _loginBtn = new Button { Text = "登录", Location = new Point(472, 6), Size = new Size(60, 26), Visible = false };
            _loginBtn.Click += delegate
            {
                if (_appSettings != null && !string.IsNullOrEmpty(_appSettings.LoginUrl))
                {
                    Process.Start(_appSettings.LoginUrl);
                }
            };
            top.Controls.Add(_loginBtn);
            _personalBackendBtn = new Button { Text = "个人数据后台", Location = new Point(352, 6), Size = new Size(108, 26) };
            _personalBackendBtn.Click +=
                delegate { TrackUsage("personal_backend_open"); OpenPersonalBackend(); };
            top.Controls.Add(_personalBackendBtn);
            // Starts checked, but LoadSettings overwrites it from settings. Each toggle restarts
            // or stops the timer through ApplyAutoRefresh.
            _autoRefreshBox = new CheckBox { Text = "自动刷新", AutoSize = true, Location = new Point(468, 10), Checked = true };
            _autoRefreshBox.CheckedChanged += delegate
            {
                if (_usageReporter != null)
                {
                    TrackUsage("auto_refresh_toggle", -1, null, _autoRefreshBox.Checked ? "on" : "off");
                }
                ApplyAutoRefresh();
            };
            top.Controls.Add(_autoRefreshBox);
            _settingsBtn = new Button { Text = "设置", Location = new Point(556, 6), Size = new Size(50, 26) };
            _settingsBtn.Click += delegate
            {
                TrackUsage("settings_open");
                ShowSettingsDialog();
            };
            top.Controls.Add(_settingsBtn);
            _smartNumberCodeCountLabel = new Label
            {
                Text = "码",
                AutoSize = true,
                Location = new Point(612, 11)
            };
            top.Controls.Add(_smartNumberCodeCountLabel);
            // One-character box defaulting to 8. Edits are handled on every change, and
            // SyncSmartNumberCodeCountBox re-syncs the text when focus leaves.
            _smartNumberCodeCountBox = new TextBox
            {
                Location = new Point(632, 7),
                Size = new Size(28, 24),
                TextAlign = HorizontalAlignment.Center,
                MaxLength = 1,
                Text = "8"
            };
            _smartNumberCodeCountBox.TextChanged += delegate { OnSmartNumberCodeCountChanged(); };
            _smartNumberCodeCountBox.Leave += delegate { SyncSmartNumberCodeCountBox(); };
            top.Controls.Add(_smartNumberCodeCountBox);
            _outputBtn = new Button { Text = "输出", Location = new Point(668, 6), Size = new Size(50, 26) };
            _outputBtn.Click += delegate
            {
                TrackUsage("output");
                ShowOutputQueryPage();
            };
            top.Controls.Add(_outputBtn);
            _rulesBtn = new Button { Text = "规则", Location = new Point(724, 6), Size = new Size(50, 26) };
            _rulesBtn.Click += delegate
            {
                TrackUsage("rules_open");
                ShowSchemeRulesDialog();
            };
            top.Controls.Add(_rulesBtn);

            Panel listTitle = new Panel { Dock = DockStyle.Top, Height = 28 };
            listTitle.Controls.Add(new Label { Text = "最新开奖列表", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Location = new Point(8, 5) });

            _listView = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                OwnerDraw = true,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font(Font.FontFamily, 9f)
            };
            // In Details view, the height of the small image list sets the row height. This
            // 1-pixel-wide list gives the owner-drawn rows 26 pixels.
            _listView.SmallImageList = new ImageList { ImageSize = new Size(1, 26) };
            _listView.Columns.Add("期号", 90);
            _listView.Columns.Add("时间", 76);
            // Width comes from the minimum needed for the track column plus an 8-pixel margin.
            _listView.Columns.Add("赛道", ListTrackColumnMinWidth() + 8);
            // Headers use default drawing; only sub-items go through ListView_DrawSubItem.
            _listView.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e) { e.DrawDefault = true; };
            _listView.DrawSubItem += ListView_DrawSubItem;
            _listView.Resize += delegate { AdjustListColumns(); };
            _listView.SelectedIndexChanged += new EventHandler(ListView_SelectedIndexChanged);

            _listBallFont = new Font(Font.FontFamily, 8.5f, FontStyle.Bold);

            // Hidden until LoadSettings applies ShowDrawListOnStartup or the user toggles it.
            // Inside it, the list is added before its title so the title docks on top.
            _leftPanel = new Panel { Dock = DockStyle.Left, Width = 420, Padding = new Padding(8, 0, 8, 8), Visible = false };
            _leftPanel.Controls.Add(_listView);
            _leftPanel.Controls.Add(listTitle);

            Panel rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 245, 245), Padding = new Padding(8, 8, 8, 8) };
            _statsScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(245, 245, 245) };
            rightPanel.Controls.Add(_statsScroll);
            BuildAdvancedStatsUi();

            StatusStrip statusStrip = new StatusStrip();
            _statusLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            statusStrip.Items.Add(_statusLabel);
            _cloudSyncStatusLabel = new ToolStripStatusLabel
            {
                Text = "云同步：—",
                AutoSize = true,
                ForeColor = Color.FromArgb(80, 90, 110)
            };
            statusStrip.Items.Add(_cloudSyncStatusLabel);

            Controls.Add(rightPanel);
            Controls.Add(_leftPanel);
            Controls.Add(top);
            Controls.Add(statusStrip);

            _timer = new System.Windows.Forms.Timer();
            // The tick is skipped while a refresh is in flight, so at most one RefreshData runs at
            // a time. Whether the tick forces a remote fetch depends on ShouldPollRemoteForNewDraw
            // against the fullest record set available.
            _timer.Tick += delegate
            {
                if (!_busy)
                {
                    ProfileConfig profile = CurrentProfile();
                    List<DrawRecord> scheduleRecords = ResolveDrawScheduleRecords(_lastSessionRecords);
                    bool forceRemote = profile != null && ShouldPollRemoteForNewDraw(scheduleRecords, profile);
                    // In capture-only mode, the day session gates remote polling. The
                    // inactive-to-active transition forces a fetch and clears the last remote
                    // attempt, next allowed attempt and last manual refresh timestamps. While the
                    // session is inactive, remote fetching is turned off.
                    if (IsDynamicCaptureOnlyUi())
                    {
                        bool daySessionActive = DaySession.IsSessionActive();
                        if (!_daySessionWasActive && daySessionActive)
                        {
                            forceRemote = true;
                            _lastRemoteAttempt = DateTime.MinValue;
                            _nextRemoteAttempt = DateTime.MinValue;
                            _lastManualRefresh = DateTime.MinValue;
                            if (_statusLabel != null)
                            {
                                _statusLabel.Text = "封盘结束，正在同步并继续出号…";
                            }
                        }

                        // Stored every tick so the transition is detected only once per session
                        // start.
                        _daySessionWasActive = daySessionActive;
                        if (!daySessionActive)
                        {
                            forceRemote = false;
                        }
                    }
                    RefreshData(forceRemote);
                }
            };
        }

        /// <summary>
        /// Checks for an application update on a pool thread. Settings are read, and EnsureSiteUrls
        /// is called, on the UI thread before queueing. Does nothing when settings failed to load.
        /// </summary>
        private void BeginCheckAppUpdate()
        {
            if (_appSettings == null)
            {
                return;
            }

            // Falls back to the built-in share URL when settings leave it empty.
            string shareUrl = string.IsNullOrEmpty(_appSettings.UpdateShareUrl)
                ? MainForm.DefaultUpdateShareUrl
                : _appSettings.UpdateShareUrl;
            string password = _appSettings.UpdatePassword ?? "";
            string rootDir = _rootDir;
            AppSettings settings = _appSettings;
            SiteConfigHelper.EnsureSiteUrls(settings);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string currentExe;
                    // The running executable's path is what the updaters compare and replace.
                    using (Process proc = Process.GetCurrentProcess())
                    {
                        currentExe = proc.MainModule.FileName;
                    }
                    string currentVersion = MainForm.AppVersion;
                    UpdateResult mergedResult = new UpdateResult { Status = UpdateStatus.UpToDate };
                    // The web manifest is tried first. With no resolved manifest URL, the result
                    // stays UpToDate with no message.
                    string webManifestUrl = UpdateConfigResolver.ResolveManifestUrlWithRemote(rootDir, settings);
                    if (!string.IsNullOrEmpty(webManifestUrl))
                    {
                        mergedResult = AppUpdater.TryUpdateFromWeb(
                            webManifestUrl, currentExe, currentVersion, rootDir);
                    }

                    // The share-URL updater is skipped when the manifest URL contains
                    // "manifest-b", or when settings combine capture-only UI with skipped cloud
                    // login.
                    bool skipLanzou = (!string.IsNullOrEmpty(webManifestUrl)
                            && webManifestUrl.IndexOf("manifest-b", StringComparison.OrdinalIgnoreCase) >= 0)
                        || (settings.UiDynamicCaptureOnly && settings.SkipCloudLogin);
                    if (!mergedResult.RestartRequested && !skipLanzou)
                    {
                        UpdateResult lanzouResult = AppUpdater.TryUpdate(
                            shareUrl, password, currentExe, currentVersion, rootDir);
                        // The share-URL result replaces the web result when it requests a restart
                        // or failed, or when the web result carried no message or contains the
                        // marker text checked here. Otherwise the web result's message is kept.
                        if (lanzouResult.RestartRequested
                            || lanzouResult.Status == UpdateStatus.Failed
                            || string.IsNullOrEmpty(mergedResult.Message)
                            || mergedResult.Message.IndexOf("网站暂无", StringComparison.Ordinal) >= 0)
                        {
                            mergedResult = lanzouResult;
                        }
                    }

                    // Any exception in the check is swallowed, so the UI is left unchanged.
                    HandleUpdateResult(mergedResult);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Called from the pool thread, so all UI work is posted with BeginInvoke. A restart
        /// request stops the timer and exits the application. Any other result with a message may
        /// be shown in the status bar.
        /// </summary>
        private void HandleUpdateResult(UpdateResult result)
        {
            if (result.RestartRequested)
            {
                BeginInvoke(new Action(delegate
                {
                    if (_timer != null)
                    {
                        _timer.Stop();
                    }
                    Application.Exit();
                }));
                return;
            }
            if (string.IsNullOrEmpty(result.Message))
            {
                return;
            }
            BeginInvoke(new Action(delegate
            {
                if (_statusLabel != null)
                {
                    bool captureOnlyUi = _appSettings != null && _appSettings.UiDynamicCaptureOnly;
                    string currentText = _statusLabel.Text ?? "";
                    // Treats the status text as draw-sync status when it contains any of these
                    // substrings, as the sync messages from RefreshData do. The update message
                    // then replaces it only in capture-only mode.
                    bool drawSynced = currentText.IndexOf("已", StringComparison.Ordinal) >= 0
                        || currentText.IndexOf("同步", StringComparison.Ordinal) >= 0
                        || currentText.IndexOf("期", StringComparison.Ordinal) >= 0;
                    if (captureOnlyUi || !drawSynced)
                    {
                        _statusLabel.Text = result.Message;
                    }
                }
            }));
        }

        /// <summary>
        /// Flips the list panel and its button text. The list is filled lazily: if it is being
        /// shown, is still empty, and display records exist, FillList runs now.
        /// </summary>
        private void ToggleLatestDrawList()
        {
            if (_leftPanel == null || _listToggleBtn == null)
            {
                return;
            }
            _leftPanel.Visible = !_leftPanel.Visible;
            _listToggleBtn.Text = _leftPanel.Visible ? "隐藏" : "显示";
            int listCount = _listView?.Items.Count ?? 0;
            if (_leftPanel.Visible && _listDisplayRecords != null && _listDisplayRecords.Count > 0 && listCount == 0)
            {
                FillList(_listDisplayRecords);
            }
            TrackUsage("draw_list_toggle", -1, null, _leftPanel.Visible ? "show" : "hide");
        }

        /// <summary>
        /// Only normal-state bounds are kept, so a later save while maximized or minimized still
        /// has a real size and position.
        /// </summary>
        private void RememberNormalWindowBounds()
        {
            if (WindowState == FormWindowState.Normal)
            {
                _lastNormalWindowBounds = Bounds;
            }
        }

        /// <summary>
        /// Restores window bounds from the "WxH+X+Y" geometry string and clamps them to the current
        /// screen's working area. It then sizes the left panel from the saved sash.
        /// </summary>
        private void ApplyPersistedWindowLayout()
        {
            if (_appSettings == null)
            {
                return;
            }

            string geometry = _appSettings.WindowGeometry;
            if (!string.IsNullOrWhiteSpace(geometry))
            {
                // X and Y may be negative, as on a monitor left of or above the primary one. Any
                // string that does not match is ignored entirely.
                Match gm = Regex.Match(geometry.Trim(), @"^(\d+)x(\d+)\+(-?\d+)\+(-?\d+)$");
                int gw;
                int gh;
                int gx;
                int gy;
                if (gm.Success
                    && int.TryParse(gm.Groups[1].Value, out gw)
                    && int.TryParse(gm.Groups[2].Value, out gh)
                    && int.TryParse(gm.Groups[3].Value, out gx)
                    && int.TryParse(gm.Groups[4].Value, out gy))
                {
                    Rectangle wa = Screen.FromControl(this).WorkingArea;
                    // Size is capped at the working area, but the 640x480 floor wins on smaller
                    // screens. Then the position is pulled inside. Example with a working area of
                    // 1920x1040 at 0,0 and "2500x900+1800+-20": width 1920, height 900, x = max(0,
                    // min(1800, 0)) = 0, y = max(0, min(-20, 140)) = 0.
                    gw = Math.Max(640, Math.Min(gw, wa.Width));
                    gh = Math.Max(480, Math.Min(gh, wa.Height));
                    gx = Math.Max(wa.Left, Math.Min(gx, wa.Right - gw));
                    gy = Math.Max(wa.Top, Math.Min(gy, wa.Bottom - gh));
                    StartPosition = FormStartPosition.Manual;
                    Bounds = new Rectangle(gx, gy, gw, gh);
                    _lastNormalWindowBounds = Bounds;
                }
            }

            if (_leftPanel != null && _leftPanel.Visible
                && !IsDynamicCaptureOnlyUi())
            {
                // A sash below StatsCtrlPanelWidth falls back to 420. The width is then capped so
                // about 320 pixels of client width stay for the right panel, but never below
                // StatsCtrlPanelWidth.
                int sash = _appSettings.PaneSashX;
                if (sash < StatsCtrlPanelWidth)
                {
                    sash = 420;
                }
                int maxLeft = Math.Max(StatsCtrlPanelWidth, ClientSize.Width - 320);
                _leftPanel.Width = Math.Min(sash, maxLeft);
            }
        }

        /// <summary>
        /// Writes the geometry in the same "WxH+X+Y" form that ApplyPersistedWindowLayout parses.
        /// When the window is not normal, it uses the remembered normal bounds, or else
        /// RestoreBounds. The sash is saved only when the list panel is visible outside
        /// capture-only mode.
        /// </summary>
        private void CapturePersistedWindowLayout()
        {
            if (_appSettings == null)
            {
                return;
            }

            Rectangle bounds = WindowState == FormWindowState.Normal
                ? Bounds
                : (_lastNormalWindowBounds ?? RestoreBounds);
            _appSettings.WindowGeometry = bounds.Width + "x" + bounds.Height + "+" + bounds.X + "+" + bounds.Y;
            if (_leftPanel != null && _leftPanel.Visible && !IsDynamicCaptureOnlyUi())
            {
                _appSettings.PaneSashX = _leftPanel.Width;
            }
        }

        /// <summary>
        /// In capture-only mode, the capture-only UI is applied first and the function tab is
        /// forced to an allowed index, the default if the current one is not allowed. Window layout
        /// is applied last in both modes.
        /// </summary>
        private void FinalizeStartupUiLayout()
        {
            if (!IsDynamicCaptureOnlyUi())
            {
                ApplyPersistedWindowLayout();
                return;
            }
            ApplyDynamicCaptureOnlyUi();
            if (_positionSection != null)
            {
                int funcIndex = _positionSection.FunctionQueryCombo?.SelectedIndex ?? DynamicCaptureOnlyFunctionTabIndex;
                if (!IsDynamicCaptureOnlyAllowedFunctionTab(funcIndex))
                {
                    funcIndex = DynamicCaptureOnlyFunctionTabIndex;
                }
                ApplyFunctionQueryTabIndex(_positionSection, funcIndex);
                SyncDynamicRulePanelFromSettings(_positionSection);
                SyncFunctionQueryModeLayout(_positionSection);
            }
            ApplyPersistedWindowLayout();
        }

        /// <summary>
        /// Reads settings.json as UTF-8. A missing file leaves _appSettings null and only reports
        /// the path in the status bar, which is why the other methods here check for null settings.
        /// Profiles are parsed from the same JSON text.
        /// </summary>
        private void LoadSettings()
        {
            if (!File.Exists(_settingsPath))
            {
                _statusLabel.Text = "找不到 settings.json: " + _settingsPath;
                return;
            }

            string json = File.ReadAllText(_settingsPath, Encoding.UTF8);
            _appSettings = AppSettings.Load(json);
            EnsureOutputQueryWindowTabSettings();
            ResolveBoundExternalWindow();
            MigrateDoubaoSettings();
            SiteConfigHelper.SyncMonitorJson(_rootDir, _appSettings);
            _profiles = ProfileConfig.LoadAll(json);
            _profileCombo.Items.Clear();
            foreach (ProfileConfig p in _profiles)
            {
                _profileCombo.Items.Add(p.Name);
            }
            if (_leftPanel != null && _listToggleBtn != null)
            {
                _leftPanel.Visible = _appSettings.ShowDrawListOnStartup;
                _listToggleBtn.Text = _appSettings.ShowDrawListOnStartup ? "隐藏" : "显示";
            }
            // If the saved profile name is not found, the first profile is selected, or none when
            // the list is empty.
            int selIdx = _profiles.FindIndex(delegate(ProfileConfig p) { return p.Name == _appSettings.SelectedProfile; });
            // The flag is true only while this assignment raises SelectedIndexChanged and
            // OnProfileChanged runs synchronously.
            _usageSkipProfileTelemetry = true;
            _profileCombo.SelectedIndex = selIdx >= 0 ? selIdx : (_profiles.Count > 0 ? 0 : -1);
            _usageSkipProfileTelemetry = false;
            // Setting Checked raises CheckedChanged, which already calls ApplyAutoRefresh. The
            // explicit call below still runs when the value did not change.
            _autoRefreshBox.Checked = _appSettings.AutoRefresh;
            SyncSmartNumberCodeCountBox();
            ApplyAutoRefresh();
            ApplyFunctionQueryTabVisibilityAll();
            ApplyPersistedWindowLayout();
            // Outside capture-only mode, a saved AI key starts validation without a prediction,
            // and a missing key opens the key editor. The model and mode combos are synced in both
            // modes.
            if (_positionSection != null && _positionSection.SmartAiKeyBox != null)
            {
                string savedAiKey = _appSettings?.SmartAiApiKey ?? "";
                _positionSection.SmartAiKeyBox.Text = savedAiKey;
                if (!IsDynamicCaptureOnlyUi())
                {
                    if (!string.IsNullOrWhiteSpace(savedAiKey))
                    {
                        BeginSmartAiApiKeyValidation(
                            _positionSection, savedAiKey, startPredictAfterSuccess: false);
                    }
                    else
                    {
                        ShowSmartAiKeyEditor(_positionSection);
                    }
                }
                SyncSmartAiModelComboSelection(_positionSection);
                SyncSmartAiQueryModeComboSelection(_positionSection);
            }
            EnsureAiCaptureOnlyInputBar();
            SyncAiCaptureOnlyInputBarFromSettings();
            SyncDynamicRulePanelFromSettings(_positionSection);
        }

        /// <summary>
        /// Returns null when nothing is selected or the index falls outside the loaded profiles,
        /// for example before LoadSettings has run.
        /// </summary>
        private ProfileConfig CurrentProfile()
        {
            if (_profileCombo.SelectedIndex < 0 || _profileCombo.SelectedIndex >= _profiles.Count)
            {
                return null;
            }
            return _profiles[_profileCombo.SelectedIndex];
        }

        /// <summary>
        /// Stops the timer when auto refresh is off or no profile is selected. Otherwise it
        /// reschedules from the last session's records.
        /// </summary>
        private void ApplyAutoRefresh()
        {
            ProfileConfig profile = CurrentProfile();
            if (_autoRefreshBox.Checked && profile != null)
            {
                ScheduleNextAutoRefresh(_lastSessionRecords);
            }
            else
            {
                _timer.Stop();
            }
        }


        /// <summary>
        /// A positive per-profile RefreshSeconds wins, raised to at least MinUserRefreshSeconds.
        /// Otherwise the lottery's draw interval is used, or 75 seconds with no profile.
        /// </summary>
        private static int GetProfileRefreshSeconds(ProfileConfig profile)
        {
            if (profile == null)
            {
                return 75;
            }
            int apiInterval = GetExpectedDrawIntervalSeconds(profile.LotteryCode);
            if (profile.RefreshSeconds > 0)
            {
                return Math.Max(MinUserRefreshSeconds, profile.RefreshSeconds);
            }
            return apiInterval;
        }

        /// <summary>
        /// In capture-only mode outside the day session, it waits for the next 07:00, clamped to 5
        /// to 60 seconds so the session is rechecked at least every minute. At 06:59:30 this gives
        /// 30; at 22:00 it gives 60.
        /// </summary>
        private int GetSecondsUntilNextRefresh(List<DrawRecord> records, ProfileConfig profile)
        {
            if (IsDynamicCaptureOnlyUi() && !DaySession.IsSessionActive())
            {
                DateTime nextDaySessionStart = DateTime.Today.AddHours(7);
                if (DateTime.Now >= nextDaySessionStart)
                {
                    nextDaySessionStart = nextDaySessionStart.AddDays(1);
                }
                int seconds = (int)Math.Ceiling((nextDaySessionStart - DateTime.Now).TotalSeconds);
                return Math.Max(5, Math.Min(60, seconds));
            }
            records = ResolveDrawScheduleRecords(records);
            int apiInterval = GetExpectedDrawIntervalSeconds(profile.LotteryCode);
            DateTime latest = GetLatestDrawTime(records);
            if (latest == DateTime.MinValue)
            {
                return apiInterval;
            }
            // The target is the next expected draw plus the publish delay. With the latest draw at
            // 12:00:00 and a 75-second interval, that is 12:01:15 plus DrawPublishDelaySeconds.
            double remaining = (latest.AddSeconds(apiInterval + DrawPublishDelaySeconds) - DateTime.Now).TotalSeconds;
            if (remaining > 5)
            {
                return (int)Math.Ceiling(remaining);
            }
            // When the target is 5 seconds away or already passed, it polls again after 1 second
            // in capture-only mode or 5 seconds otherwise.
            return IsDynamicCaptureOnlyUi() ? 1 : 5;
        }

        /// <summary>
        /// Prefers the full in-memory record set over the caller's list and never returns null.
        /// </summary>
        private List<DrawRecord> ResolveDrawScheduleRecords(List<DrawRecord> fallback)
        {
            if (_allDrawRecords != null && _allDrawRecords.Count > 0)
            {
                return _allDrawRecords;
            }
            return fallback ?? new List<DrawRecord>();
        }

        /// <summary>
        /// Gives the wall-clock time of the next expected sync, used for the status text. The
        /// buffer is 1 second in capture-only mode or with B-scheme rules, so an SSCJSC draw at
        /// 12:00:00 targets 12:01:01. A target already passed becomes now plus 1 or 5 seconds.
        /// </summary>
        private DateTime GetNextDrawSyncTarget(List<DrawRecord> records, ProfileConfig profile)
        {
            records = ResolveDrawScheduleRecords(records);
            int apiInterval = GetExpectedDrawIntervalSeconds(profile.LotteryCode);
            DateTime latest = GetLatestDrawTime(records);
            if (latest == DateTime.MinValue)
            {
                return DateTime.Now.AddSeconds(apiInterval);
            }
            int bufferSeconds = (IsDynamicCaptureOnlyUi() || UseClientBSchemeRules()) ? 1 : DrawPublishDelaySeconds;
            DateTime target = latest.AddSeconds(apiInterval + bufferSeconds);
            if (DateTime.Now >= target)
            {
                return DateTime.Now.AddSeconds(IsDynamicCaptureOnlyUi() ? 1 : 5);
            }
            return target;
        }

        /// <summary>
        /// Returns empty when there is no profile or no dated record. Otherwise it shows the latest
        /// draw time, the next sync time and a countdown floored at 0.
        /// </summary>
        private string BuildDrawSyncStatusSuffix(List<DrawRecord> records, ProfileConfig profile)
        {
            if (profile == null)
            {
                return "";
            }
            records = ResolveDrawScheduleRecords(records);
            DateTime latest = GetLatestDrawTime(records);
            DateTime nextSync = GetNextDrawSyncTarget(records, profile);
            if (latest == DateTime.MinValue)
            {
                return "";
            }
            int nextSeconds = Math.Max(0, (int)Math.Ceiling((nextSync - DateTime.Now).TotalSeconds));
            return " 最新开奖 " + latest.ToString("HH:mm:ss")
                + "，下次刷新 " + nextSync.ToString("HH:mm:ss")
                + "（" + nextSeconds + "秒后）";
        }

        /// <summary>
        /// Converts the delay to milliseconds and (re)starts the timer. The floor is 5 seconds
        /// normally; in capture-only mode it is 1 second, or 3 while an AI capture prediction is
        /// running.
        /// </summary>
        private void ScheduleNextAutoRefresh(List<DrawRecord> records)
        {
            ProfileConfig profile = CurrentProfile();
            if (_autoRefreshBox.Checked && profile != null)
            {
                int seconds = GetSecondsUntilNextRefresh(records, profile);
                int minimumSeconds = IsDynamicCaptureOnlyUi() ? (_aiCaptureOnlyPredictRunning ? 3 : 1) : 5;
                seconds = Math.Max(minimumSeconds, seconds);
                _timer.Interval = seconds * 1000;
                _timer.Start();
            }
        }


        /// <summary>
        /// Unknown lottery codes fall back to the same 75 seconds as PK10JSC and LUCKYSB.
        /// </summary>
        private static int GetExpectedDrawIntervalSeconds(string lotteryCode)
        {
            switch (lotteryCode)
            {
                case "PK10JSC":
                case "LUCKYSB":
                    return 75;
                case "SSCJSC":
                    return 60;
                default:
                    return 75;
            }
        }

        /// <summary>
        /// Returns the newest draw time, or DateTime.MinValue for a null or empty list or when no
        /// record has a usable time.
        /// </summary>
        private static DateTime GetLatestDrawTime(List<DrawRecord> records)
        {
            if (records == null || records.Count == 0)
            {
                return DateTime.MinValue;
            }
            DateTime latest = DateTime.MinValue;
            foreach (DrawRecord r in records)
            {
                DateTime cur = r.DrawTimeLocal;
                if (cur == DateTime.MinValue && !string.IsNullOrEmpty(r.TimeText))
                {
                    DateTime tmp;
                    // A record without DrawTimeLocal is dated from its time text on today's date,
                    // so a time-only text is always placed on the current day.
                    if (DateTime.TryParse(DateTime.Today.ToString("yyyy-MM-dd") + " " + r.TimeText, out tmp))
                    {
                        cur = tmp;
                    }
                }
                if (cur > latest)
                {
                    latest = cur;
                }
            }
            return latest;
        }
        /// <summary>
        /// Refreshes the UI for the selected profile. _busy blocks re-entry from both the timer and
        /// the button. On a forced refresh, _busy stays set until the pool worker's posted callback
        /// clears it.
        /// </summary>
        private void RefreshData(bool forceRemote)
        {
            if (_busy)
            {
                return;
            }
            ProfileConfig profile = CurrentProfile();
            if (profile == null)
            {
                return;
            }
            _busy = true;
            List<DrawRecord> localForFinally = null;
            try
            {
                _domainBox.Text = "实时同步";
                _drawDb.EnsureReady();
                // Fast path: when the cached records belong to this lottery and the store file's
                // write time still equals the one recorded at the last load, the cache is redrawn
                // without reading the store. An unknown write time (MinValue) always forces a
                // reload.
                if (!forceRemote
                    && _allDrawRecords != null
                    && _allDrawRecords.Count > 0
                    && string.Equals(
                        _lastAppliedUiLotteryCode,
                        profile.LotteryCode ?? "",
                        StringComparison.Ordinal))
                {
                    DateTime diskMtime = _drawDb.GetFileLastWriteTimeUtc(profile.LotteryCode);
                    if (diskMtime != DateTime.MinValue && diskMtime == _lastDrawDbLoadMtimeUtc)
                    {
                        ApplyRecordsToUi(_allDrawRecords, profile,
                            false, null);
                        return;
                    }
                }
                List<DrawRecord> localRecords = _drawDb.Load(profile.LotteryCode);
                localForFinally = localRecords;
                // Recorded right after loading so the next non-forced refresh can compare against
                // it.
                _lastDrawDbLoadMtimeUtc = _drawDb.GetFileLastWriteTimeUtc(profile.LotteryCode);
                // Restores the last sync time from the store only once per run, while the
                // in-memory value is still unset.
                if (_lastRemoteSync == DateTime.MinValue)
                {
                    DateTime saved = _drawDb.GetLastSyncTime(profile.LotteryCode);
                    if (saved != DateTime.MinValue)
                    {
                        _lastRemoteSync = saved;
                    }
                }

                // A non-null reason means no remote fetch now. Local data is still shown with the
                // reason, or the reason goes to the status bar when there is none.
                string skipReason = GetRemoteSkipReason(forceRemote, profile, localRecords);
                if (skipReason != null)
                {
                    if (localRecords.Count > 0)
                    {
                        ApplyRecordsToUi(localRecords, profile,
                            false, skipReason);
                    }
                    else
                    {
                        _statusLabel.Text = profile.Name + " 实时同步失败：" + skipReason;
                    }
                    return;
                }

                if (!forceRemote)
                {
                    if (localRecords.Count > 0)
                    {
                        ApplyRecordsToUi(localRecords, profile,
                            false, null);
                    }
                    else
                    {
                        _statusLabel.Text = profile.Name + " 本地暂无数据";
                    }
                    return;
                }

                _statusLabel.Text = profile.Name + " 正在同步…";
                _lastManualRefresh = DateTime.Now;
                _lastRemoteAttempt = DateTime.Now;
                ProfileConfig refreshProfile = profile;
                List<DrawRecord> localListForWorker = localRecords;
                // Set before queueing so the finally block below leaves _busy set and skips
                // rescheduling; the posted callback does both instead.
                _remoteRefreshPending = true;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string remoteError;
                    string remoteJson = FetchRemoteSafe(refreshProfile, out remoteError);
                    // Starts from the local list, so a failed fetch or merge still hands back the
                    // local records.
                    List<DrawRecord> merged = localListForWorker ?? new List<DrawRecord>();
                    bool syncedFromSite = false;
                    try
                    {
                        if (!string.IsNullOrEmpty(remoteJson))
                        {
                            List<DrawRecord> incoming = RecordParser.ParseRecords(remoteJson);
                            merged = _drawDb.MergeAndSave(refreshProfile, incoming);
                            syncedFromSite = true;
                            string payload = RecordParser.BuildCacheJson(refreshProfile, merged);
                            string lotteryCode = refreshProfile.LotteryCode;
                            // Reporting to the server runs as its own pool item, so it does not
                            // delay posting the result to the UI.
                            ThreadPool.QueueUserWorkItem(delegate
                            {
                                ReportServer(payload, lotteryCode);
                            });
                        }
                    }
                    catch (Exception mergeEx)
                    {
                        // A merge exception is reported only when the fetch produced no error of
                        // its own.
                        remoteError = string.IsNullOrEmpty(remoteError) ? mergeEx.Message : remoteError;
                    }

                    // Copies the results into locals captured by the posted delegate.
                    List<DrawRecord> finalRecords = merged;
                    string finalError = remoteError;
                    bool finalSynced = syncedFromSite;
                    // Skips posting once the form is disposed, since BeginInvoke needs a live
                    // handle.
                    if (IsDisposed) return;
                    BeginInvoke(new Action(delegate
                    {
                        _remoteRefreshPending = false;
                        try
                        {
                            ApplyRemoteRefreshResult(refreshProfile, finalRecords, finalSynced, finalError);
                        }
                        catch (Exception ex)
                        {
                            if (_statusLabel != null)
                            {
                                _statusLabel.Text = refreshProfile.Name + " 同步处理异常：" + ex.Message;
                            }
                        }
                        finally
                        {
                            // Released here in finally, so an exception while applying the result
                            // cannot leave refreshes blocked.
                            _busy = false;
                            if (_autoRefreshBox.Checked)
                            {
                                ScheduleNextAutoRefresh(_lastSessionRecords ?? new List<DrawRecord>());
                            }
                        }
                    }));
                });
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "刷新异常：" + ex.Message;
            }
            finally
            {
                // Runs after every early return too. For local-only paths it releases _busy and
                // reschedules from the records just loaded.
                if (!_remoteRefreshPending)
                {
                    _busy = false;
                    if (_autoRefreshBox.Checked)
                    {
                        ScheduleNextAutoRefresh(localForFinally ?? new List<DrawRecord>());
                    }
                }
            }
        }

        /// <summary>
        /// On a successful site sync, it stores the sync time in memory and the store, and resets
        /// the failure count and next-attempt time. It also re-reads the store file's write time,
        /// because MergeAndSave changed it, so the next non-forced refresh can take the fast path.
        /// An empty result reports failure with any error text.
        /// </summary>
        private void ApplyRemoteRefreshResult(ProfileConfig profile, List<DrawRecord> records,
            bool syncedFromSite, string error)
        {
            if (syncedFromSite)
            {
                _lastRemoteSync = DateTime.Now;
                _drawDb.SetLastSyncTime(profile.LotteryCode, _lastRemoteSync);
                _remoteFailureCount = 0;
                _nextRemoteAttempt = DateTime.MinValue;
                _lastDrawDbLoadMtimeUtc = _drawDb.GetFileLastWriteTimeUtc(profile.LotteryCode);
            }

            if (records == null || records.Count == 0)
            {
                _statusLabel.Text = profile.Name + " 实时同步失败" + (string.IsNullOrEmpty(error) ? "" : "：" + error);
                return;
            }
            ApplyRecordsToUi(records, profile, syncedFromSite, error);
        }
    }
}
