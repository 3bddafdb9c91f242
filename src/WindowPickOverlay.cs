using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LotteryMonitor
{
    internal sealed class PickedWindowInfo
    {
        public IntPtr Handle; public string Title; public string ClassName;
        /// <summary>
        /// Rechecks the handle on each read, because the picked window may have closed since it was
        /// picked.
        /// </summary>
        public bool IsValid { get { return Handle != IntPtr.Zero && WindowPickOverlay.IsWindow(Handle); } }
    }

    /// <summary>全屏置顶的半透明遮罩（十字光标）：框出鼠标下的顶层窗口，左键选取，Esc 或右键取消。仅 Windows（user32）。</summary>
    internal sealed class WindowPickOverlay : Form
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        internal static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);

        private readonly IntPtr _ownerHandle;
        private IntPtr _hoverHandle = IntPtr.Zero;
        private Rectangle _hoverRect = Rectangle.Empty;

        public WindowPickOverlay(IntPtr ownerHandle)
        {
            _ownerHandle = ownerHandle;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // The virtual screen spans every monitor, and its origin can be negative when a
            // monitor lies left of or above the primary one.
            Bounds = SystemInformation.VirtualScreen;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            Opacity = 0.35;
            Cursor = Cursors.Cross;
            KeyPreview = true;
            DoubleBuffered = true;
            Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
        }

        public PickedWindowInfo SelectedWindow { get; private set; }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            IntPtr h = FindTopWindowAt(Cursor.Position);
            // Repaints only when the window under the cursor changes, not on every mouse move.
            if (h == _hoverHandle) return;
            _hoverHandle = h;
            Rect r;
            _hoverRect = h != IntPtr.Zero && GetWindowRect(h, out r)
                ? new Rectangle(r.Left - Left, r.Top - Top, r.Right - r.Left, r.Bottom - r.Top)
                : Rectangle.Empty;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right)
            {
                // Setting DialogResult ends the modal loop and closes the overlay.
                DialogResult = DialogResult.Cancel;
                return;
            }
            // A left click with no window under the cursor does nothing, and the overlay stays
            // open.
            if (e.Button != MouseButtons.Left || _hoverHandle == IntPtr.Zero) return;
            SelectedWindow = new PickedWindowInfo
            {
                Handle = _hoverHandle,
                Title = Win32Native.GetWindowTitle(_hoverHandle),
                ClassName = Win32Native.GetWindowClassName(_hoverHandle)
            };
            DialogResult = DialogResult.OK;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Puts the hint 20 px inside the primary screen, converted to overlay coordinates the
            // same way as the hover rectangle.
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            TextRenderer.DrawText(e.Graphics, "移动鼠标框选要绑定的窗口，左键确认，Esc 或右键取消",
                Font, new Point(screen.Left - Left + 20, screen.Top - Top + 20), Color.White);
            if (_hoverRect.IsEmpty) return;
            using (var pen = new Pen(Color.Red, 4f))
                e.Graphics.DrawRectangle(pen, _hoverRect);
        }

        /// <summary>按 Z 序取包含该点的第一个可见顶层窗口（跳过遮罩自身、主窗口、最小化与隐藏的窗口）；非 Windows 返回 IntPtr.Zero。</summary>
        private IntPtr FindTopWindowAt(Point pt)
        {
            // The overlay is skipped because, as a topmost form covering the whole virtual screen,
            // it would otherwise always be the first match.
            IntPtr self = Handle, found = IntPtr.Zero;
            try
            {
                Win32Native.EnumWindows((hwnd, lParam) =>
                {
                    if (hwnd == self || hwnd == _ownerHandle || !Win32Native.IsWindowVisible(hwnd) || Win32Native.IsIconic(hwnd)) return true;
                    int cloaked;
                    // A cloaked window is visible by style but not shown on screen. If the
                    // attribute query fails, the window is treated as not cloaked.
                    if (DwmGetWindowAttribute(hwnd, 14, out cloaked, 4) == 0 && cloaked != 0) return true; // DWMWA_CLOAKED
                    Rect r;
                    // Right and Bottom are exclusive, so a point on the far edge belongs to the
                    // next window.
                    if (!GetWindowRect(hwnd, out r) || pt.X < r.Left || pt.X >= r.Right || pt.Y < r.Top || pt.Y >= r.Bottom) return true;
                    found = hwnd;
                    // Returning false stops EnumWindows at the first match, which is the topmost
                    // because enumeration runs in Z order.
                    return false;
                }, IntPtr.Zero);
            }
            catch
            {
            }
            // Any exception during enumeration falls through here, so the result is IntPtr.Zero as
            // if nothing were under the cursor.
            return found;
        }
    }
}
