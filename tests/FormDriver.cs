using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LotteryMonitor.Tests
{
    /// <summary>Drives a shown MainForm from a test: answers the cloud login prompt with 取消 as a user would and pumps the UI thread.</summary>
    internal static class FormDriver
    {
        /// <summary>Shows the form (settings with auto_refresh off, so that only the start-up sync runs); a timer on the UI thread cancels every cloud login prompt and hands any other dialog to <paramref name="onDialog"/>.</summary>
        public static void Show(MainForm form, Action<Form> onDialog)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (f is LoginForm) f.DialogResult = DialogResult.Cancel;
                    else if (f != form && f.Modal && onDialog != null) onDialog(f);
                }
            };
            form.FormClosed += delegate { timer.Dispose(); };
            timer.Start();
            form.Show();
            // The start-up draw sync ends with a status that says how it went; closing before it ends would leave its worker posting to a closed form.
            ToolStripItem status = form.Controls.OfType<StatusStrip>().Single().Items[0];
            Assert.True(PumpUntil(() => status.Text.Contains("同步") && !status.Text.Contains("正在同步")), status.Text);
            WaitIdle(form);
        }

        /// <summary>Pumps until no draw fetch of the form has been running for half a second.</summary>
        public static void WaitIdle(MainForm form)
        {
            System.Reflection.FieldInfo busy = typeof(MainForm).GetField("_busy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            DateTime quietSince = DateTime.Now, until = DateTime.Now.AddSeconds(30);
            while (DateTime.Now - quietSince < TimeSpan.FromMilliseconds(500) && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
                if ((bool)busy.GetValue(form)) quietSince = DateTime.Now;
            }
        }

        public static bool PumpUntil(Func<bool> done)
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                if (DateTime.Now > until) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }
    }
}
