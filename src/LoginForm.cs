/*
 * Modal dialog that logs into the cloud sync account, registers a new account, or lets the user
 * continue offline when the cached license allows it. Login and register run on a thread-pool
 * thread and return to the UI thread through BeginInvoke into FinishAuth, with SetBusy locking the
 * inputs in between. The dialog closes with OK after a successful login or the offline choice, and
 * OfflineMode tells the caller which of the two happened. A successful registration keeps the
 * dialog open so the user can log in next.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace LotteryMonitor
{
    internal sealed class LoginForm : Form
    {
        private readonly TextBox _userBox;
        private readonly TextBox _passBox;
        private readonly Label _hintLabel;
        private readonly Button _loginButton;
        private readonly Button _registerButton;
        private readonly Button _offlineButton;
        private readonly Button _cancelButton;
        private readonly CloudSyncService _syncService;
        private readonly AppSettings _settings;
        private readonly string _rootDir;
        /// <summary>
        /// Set while a request is in flight; handlers return early, so only one request runs at a
        /// time.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// True only after closing through the offline button; a successful login sets it to false.
        /// </summary>
        public bool OfflineMode { get; private set; }

        public LoginForm(CloudSyncService syncService, AppSettings settings, string rootDir)
        {
            _syncService = syncService;
            _settings = settings;
            _rootDir = rootDir ?? "";
            Text = "登录云同步账号";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 248);
            Font = new Font("Microsoft YaHei UI", 9f);

            Label desc = new Label
            {
                Text = "登录后可自动备份数据到服务器",
                Location = new Point(16, 12),
                Size = new Size(330, 20),
                ForeColor = Color.FromArgb(60, 70, 85)
            };

            Label userLabel = new Label { Text = "账号", Location = new Point(16, 44), AutoSize = true };
            _userBox = new TextBox
            {
                Location = new Point(16, 64),
                Size = new Size(328, 24),
                Text = (settings != null ? settings.CloudUsername : null) ?? ""
            };

            Label passLabel = new Label { Text = "密码", Location = new Point(16, 94), AutoSize = true };
            _passBox = new TextBox
            {
                Location = new Point(16, 114),
                Size = new Size(328, 24),
                UseSystemPasswordChar = true
            };

            _hintLabel = new Label
            {
                Text = "新用户请先注册；需后台激活后才能使用",
                Location = new Point(16, 144),
                Size = new Size(328, 36),
                ForeColor = Color.FromArgb(120, 90, 40)
            };

            _loginButton = new Button { Text = "登录", Location = new Point(16, 188), Size = new Size(72, 30) };
            _registerButton = new Button { Text = "注册", Location = new Point(96, 188), Size = new Size(72, 30) };
            // The offline click handler captures this id, while SetBusy recomputes it from
            // settings on each call.
            string clientId = UsageReporter.EnsureClientId(settings != null ? settings.UsageClientId : null);
            // The offline button starts enabled only when the cache already allows this client,
            // since offline use cannot reach the server.
            bool offlineAllowed = LicenseService.IsAllowedOffline(_rootDir, clientId);
            _offlineButton = new Button
            {
                Text = "离线使用",
                Location = new Point(176, 188),
                Size = new Size(88, 30),
                Enabled = offlineAllowed
            };
            if (!offlineAllowed)
                _offlineButton.ForeColor = Color.Gray;
            _cancelButton = new Button
            {
                Text = "取消",
                Location = new Point(272, 188),
                Size = new Size(72, 30),
                DialogResult = DialogResult.Cancel
            };

            _loginButton.Click += delegate { BeginAuth(true); };
            _registerButton.Click += delegate { BeginAuth(false); };
            _offlineButton.Click += delegate
            {
                if (_busy)
                    return;
                // Eligibility is checked again at click time because the cache may have changed
                // since the dialog opened.
                if (!LicenseService.IsAllowedOffline(_rootDir, clientId))
                {
                    _hintLabel.ForeColor = Color.FromArgb(180, 60, 40);
                    _hintLabel.Text = "后台激活后才可以离线使用";
                    return;
                }
                OfflineMode = true;
                DialogResult = DialogResult.OK;
                Close();
            };

            // Enter triggers login, and Escape closes with Cancel.
            AcceptButton = _loginButton;
            CancelButton = _cancelButton;

            Controls.Add(desc);
            Controls.Add(userLabel);
            Controls.Add(_userBox);
            Controls.Add(passLabel);
            Controls.Add(_passBox);
            Controls.Add(_hintLabel);
            Controls.Add(_loginButton);
            Controls.Add(_registerButton);
            Controls.Add(_offlineButton);
            Controls.Add(_cancelButton);
        }

        /// <summary>
        /// The username is trimmed but the password is sent as typed. Fields are copied into locals
        /// before queuing, so the worker thread never reads the form's members.
        /// </summary>
        private void BeginAuth(bool login)
        {
            if (_busy)
                return;

            _hintLabel.ForeColor = Color.FromArgb(180, 60, 40);
            _hintLabel.Text = "";

            string username = (_userBox.Text ?? "").Trim();
            string password = _passBox.Text ?? "";
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                _hintLabel.Text = login ? "请输入账号和密码" : "请输入要注册的账号和密码";
                return;
            }

            SetBusy(true, login ? "登录中…" : "注册中…");

            CloudSyncService syncService = _syncService;
            AppSettings settings = _settings;
            string rootDir = _rootDir;
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = false;
                string error = "";
                string successHint = "";
                try
                {
                    if (login)
                    {
                        ok = syncService != null && syncService.TryLogin(username, password, out error);
                    }
                    else
                    {
                        // Registration builds its own API client from settings and the root
                        // directory, reusing the sync session when one exists; success does not
                        // log the user in.
                        CloudApiClient api = new CloudApiClient(
                            CloudApiClient.ResolveApiBase(settings, rootDir),
                            syncService != null ? syncService.Session : null);
                        ok = api.Register(username, password, out error);
                        if (ok)
                            successHint = "注册成功，请登录；需后台激活后才能使用";
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions become the error text shown in the hint label.
                    ok = false;
                    error = ex.Message;
                }

                // Skips the callback if the form is gone, and the empty catch covers the form
                // being disposed between this check and BeginInvoke.
                if (IsDisposed)
                    return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate { FinishAuth(login, ok, username, error, successHint); });
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// A successful login stores the username in settings and closes with OK. Every other
        /// outcome re-enables the form and shows green success text or the error, with a generic
        /// failure text when the error is empty.
        /// </summary>
        private void FinishAuth(bool login, bool ok, string username, string error, string successHint)
        {
            if (IsDisposed)
                return;

            if (login && ok)
            {
                if (_settings != null)
                    _settings.CloudUsername = username;
                OfflineMode = false;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            SetBusy(false, null);
            if (ok)
            {
                _hintLabel.ForeColor = Color.FromArgb(16, 128, 88);
                _hintLabel.Text = successHint;
            }
            else
            {
                _hintLabel.ForeColor = Color.FromArgb(180, 60, 40);
                _hintLabel.Text = string.IsNullOrEmpty(error) ? (login ? "登录失败" : "注册失败") : error;
            }
        }

        private void SetBusy(bool busy, string hint = null)
        {
            _busy = busy;
            _loginButton.Enabled = !busy;
            _registerButton.Enabled = !busy;
            // The offline button is re-evaluated against the license cache rather than simply
            // re-enabled, so it stays off unless the client is still allowed.
            _offlineButton.Enabled = !busy &&
                LicenseService.IsAllowedOffline(
                    _rootDir,
                    UsageReporter.EnsureClientId(_settings != null ? _settings.UsageClientId : null));
            _userBox.Enabled = !busy;
            _passBox.Enabled = !busy;
            // A null hint leaves the label unchanged; FinishAuth relies on this before writing its
            // own text.
            if (!string.IsNullOrEmpty(hint))
            {
                _hintLabel.ForeColor = Color.FromArgb(0, 90, 160);
                _hintLabel.Text = hint;
            }
        }
    }
}
