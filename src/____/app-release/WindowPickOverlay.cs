using System;
using System.Windows.Forms;

namespace LotteryMonitor
{
    internal sealed class PickedWindowInfo
    {
        public IntPtr Handle; public string Title; public string ClassName;
        public bool IsValid { get { return Handle != IntPtr.Zero; } }
    }

    internal sealed class WindowPickOverlay : Form
    {
        public WindowPickOverlay(IntPtr ownerHandle) { }
        public PickedWindowInfo SelectedWindow { get; private set; }
    }
}
