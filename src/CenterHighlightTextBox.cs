/*
 * A read-only text box that lets the native control draw the whole string and then, after each
 * paint, draws one character (chosen by CenterDigitIndex) in red over the top. A negative index,
 * such as the default -1, or an index past the end of the text leaves the plain rendering as it
 * is. Any change to the text or the index invalidates the control, so the red overlay is redrawn
 * with the new values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LotteryMonitor
{
    /// <summary>
    /// 多数字只读框：用内置 TextBox 渲染其余数字（与复制区一致），
    /// 仅在绘制顶层覆盖中间数字的“红色前景”，背景不额外铺色。
    /// </summary>
    internal sealed class CenterHighlightTextBox : TextBox
    {
        private int _centerDigitIndex = -1;

        public int CenterDigitIndex
        {
            get { return _centerDigitIndex; }
            // Assigning the same index still invalidates the control, so a caller can force the
            // overlay to repaint without changing which character is marked.
            set
            {
                if (_centerDigitIndex == value)
                {
                    Invalidate();
                    return;
                }

                _centerDigitIndex = value;
                Invalidate();
            }
        }

        public CenterHighlightTextBox()
        {
            ReadOnly = true;
            BackColor = Color.White;
            ForeColor = Color.Black;
            BorderStyle = BorderStyle.FixedSingle;
            TabStop = false;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        /// <summary>
        /// The overlay is painted after the base WM_PAINT handling, so it lands on top of what the
        /// native edit control has just drawn. If it were painted first, the native paint would
        /// erase it.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == NativeMethods.WM_PAINT)
            {
                PaintCenterDigit();
            }
        }

        private void PaintCenterDigit()
        {
            var text = Text ?? "";
            var index = _centerDigitIndex;
            // Nothing is drawn when the text is empty, when the index falls outside the text, or
            // when there is no live window handle to create a Graphics object from.
            if (text.Length == 0 || index < 0 || index >= text.Length || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                using (var g = CreateGraphics())
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    // Centres one font line vertically in the client area and never places it
                    // above the top edge.
                    var textY = Math.Max(0, (ClientSize.Height - Font.Height) / 2);
                    var leftText = index > 0 ? text.Substring(0, index) : "";
                    var leftWidth = 0f;
                    if (leftText.Length > 0)
                    {
                        // GenericTypographic measures without the default padding, so the width of
                        // the preceding text gives the x-offset of the marked character. For
                        // example, index 2 in "48213" measures "48".
                        leftWidth = g.MeasureString(leftText, Font, int.MaxValue, StringFormat.GenericTypographic).Width;
                    }

                    var centerChar = text.Substring(index, 1);
                    var charSize = g.MeasureString(centerChar, Font, int.MaxValue, StringFormat.GenericTypographic);
                    // A minimum width of 6 and a minimum height of one font line keep the cleared
                    // box large enough to cover the native glyph underneath.
                    var charWidth = Math.Max(charSize.Width, 6f);
                    var charHeight = Math.Max(charSize.Height, Font.Height);
                    // The box starts one pixel in from the left edge, followed by the measured
                    // width of the characters before it.
                    var charX = 1f + leftWidth;
                    var rect = new RectangleF(charX, textY, charWidth, charHeight);

                    // The box is filled with the background colour first, so the native black
                    // glyph does not show through under the red one.
                    using (var bg = new SolidBrush(BackColor))
                    {
                        g.FillRectangle(bg, rect);
                    }

                    using (var fg = new SolidBrush(Color.Red))
                    {
                        g.DrawString(centerChar, Font, fg, rect.Location, StringFormat.GenericTypographic);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
