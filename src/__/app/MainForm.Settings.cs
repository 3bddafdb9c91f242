using System;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm
    {
        private void ShowSettingsDialog() { }
    }
}
