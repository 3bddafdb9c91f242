using System;
using System.Drawing;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// 工具栏「设置」：查询标签显示、管理密码、网站服务地址、当前玩法刷新秒数、云同步账号（登录）与多开。
        /// 确定写回 _appSettings 并保存、应用；取消不做任何修改。
        /// </summary>
        private void ShowSettingsDialog()
        {
            // This runs first because the checkbox loop below reads FunctionQueryTabVisible at
            // every index from 0 to StatsFunctionQueryTabCount - 1.
            EnsureFunctionQueryTabVisibleSettings();
            ProfileConfig profile = CurrentProfile();

            using (Form dlg = new Form
            {
                Text = "设置",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(480, 354),
                Font = Font
            })
            {
                var group = new GroupBox
                {
                    Text = "查询标签显示",
                    Location = new Point(16, 12),
                    Size = new Size(448, 148)
                };
                // Checkbox i shows and returns FunctionQueryTabVisible[i], so the two must stay in
                // the same order.
                var tabChecks = new CheckBox[StatsFunctionQueryTabCount];
                for (int i = 0; i < StatsFunctionQueryTabCount; i++)
                {
                    tabChecks[i] = new CheckBox
                    {
                        Text = GetFunctionQueryTabDisplayName(i),
                        AutoSize = true,
                        Checked = _appSettings.FunctionQueryTabVisible[i],
                        Location = new Point(12 + i % 4 * 108, 22 + i / 4 * 30)
                    };
                    group.Controls.Add(tabChecks[i]);
                }

                var passwordBox = new TextBox { Location = new Point(160, 172), Width = 304, UseSystemPasswordChar = true, Text = _appSettings.AdminPassword ?? "" };
                var websiteBox = new TextBox { Location = new Point(160, 204), Width = 304, Text = _appSettings.WebsiteBaseUrl ?? "" };
                var refreshBox = new NumericUpDown
                {
                    Location = new Point(160, 236),
                    Width = 80,
                    Minimum = MinUserRefreshSeconds,
                    Maximum = 3600,
                    Value = Math.Max(MinUserRefreshSeconds, Math.Min(3600, GetProfileRefreshSeconds(profile))),
                    Enabled = profile != null
                };
                var cloudLabel = new Label { Text = GetCloudSyncStatusHint(), AutoSize = true, Location = new Point(160, 273) };
                var loginButton = new Button { Text = "登录", Location = new Point(394, 266), Size = new Size(70, 28) };
                // The status label is re-read after the login call so a new login shows without
                // reopening this dialog.
                loginButton.Click += delegate
                {
                    ShowCloudLoginDialog();
                    cloudLabel.Text = GetCloudSyncStatusHint();
                };
                var multiOpenButton = new Button { Text = "多开", Location = new Point(16, 312), Size = new Size(70, 28) };
                multiOpenButton.Click += delegate { LaunchAnotherClientInstance(dlg); };

                var okButton = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(312, 312), Size = new Size(70, 28) };
                var cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(394, 312), Size = new Size(70, 28) };
                dlg.Controls.AddRange(new Control[]
                {
                    group,
                    new Label { Text = "管理密码", AutoSize = true, Location = new Point(16, 175) }, passwordBox,
                    new Label { Text = "网站服务地址", AutoSize = true, Location = new Point(16, 207) }, websiteBox,
                    new Label { Text = "刷新秒数" + (profile != null ? "（" + profile.Name + "）" : ""), AutoSize = true, Location = new Point(16, 239) }, refreshBox,
                    new Label { Text = "云同步账号", AutoSize = true, Location = new Point(16, 273) }, cloudLabel, loginButton,
                    multiOpenButton, okButton, cancelButton
                });
                dlg.AcceptButton = okButton;
                dlg.CancelButton = cancelButton;

                // Cancel, Esc or closing the window returns here, before any field is written
                // back.
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                for (int i = 0; i < StatsFunctionQueryTabCount; i++)
                    _appSettings.FunctionQueryTabVisible[i] = tabChecks[i].Checked;
                _appSettings.AdminPassword = passwordBox.Text.Trim();
                // Trailing slashes are stripped, so "host/api//" is stored as "host/api".
                _appSettings.WebsiteBaseUrl = websiteBox.Text.Trim().TrimEnd('/');
                if (profile != null)
                {
                    // Minimum and Maximum are whole numbers and no decimal places are set, so this
                    // cast drops nothing.
                    profile.RefreshSeconds = (int)refreshBox.Value;
                    SaveProfileRefreshSeconds(profile.Name, profile.RefreshSeconds);
                }
                // Settings are saved before the tab visibility is applied from them.
                SaveSettings();
                ApplyFunctionQueryTabVisibilityAll();
            }
        }
    }
}
