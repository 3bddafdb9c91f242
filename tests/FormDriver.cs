using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LotteryMonitor.Tests
{
    /// <summary>Drives a MainForm from a test: answers the cloud login prompt with 取消 as a user would, pumps the UI thread and closes the form.</summary>
    internal static class FormDriver
    {
        /// <summary>Shows the form (settings with auto_refresh off, so that only the start-up sync runs); a timer on the UI thread cancels every cloud login prompt and hands any other dialog to <paramref name="onDialog"/>.</summary>
        public static void Show(MainForm form, Action<Form> onDialog)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // OpenForms is copied first, because closing a dialog changes the collection while
                // it is being walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Setting DialogResult on a modal form closes it, as pressing 取消 would.
                    if (f is LoginForm) f.DialogResult = DialogResult.Cancel;
                    else if (f != form && f.Modal && onDialog != null) onDialog(f);
                }
            };
            // The timer is disposed with the form so that it stops ticking into the next test's
            // forms.
            form.FormClosed += delegate { timer.Dispose(); };
            timer.Start();
            form.Show();
            // The start-up draw sync ends with a status that says how it went; closing before it ends would leave its worker posting to a closed form.
            ToolStripItem status = form.Controls.OfType<StatusStrip>().Single().Items[0];
            Assert.True(PumpUntil(() => status.Text.Contains("同步") && !status.Text.Contains("正在同步")), status.Text);
            Settle();
        }

        /// <summary>Closes the form as the program does (FormClosing saves and stops the cloud sync), then ends what only the end of the
        /// process ends: its WinForms timers (licence check, heartbeat, AI deadline, …) and the import folder watcher. Before and after,
        /// waits until the workers it started (draw fetch, list-sticky pick, AI requests, …) have ended and their results have reached
        /// the UI thread: every MainForm has the test assembly folder as root dir, so a late result would write into the next test's root.</summary>
        public static void Close(MainForm form)
        {
            Settle();
            form.Close();
            // The timers and the watcher are found among the private fields, since the form does
            // not stop them on Close.
            foreach (FieldInfo field in typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                object value = field.GetValue(form);
                if (value is System.Windows.Forms.Timer) ((System.Windows.Forms.Timer)value).Dispose();
                if (value is IncomingDataWatcher) ((IncomingDataWatcher)value).Stop();
            }
            form.Dispose();
            Settle();
        }

        /// <summary>Pumps the UI thread until no thread-pool worker has been busy for 200 ms, so that every worker has ended and its result
        /// has reached the UI thread (fails after 30 s).</summary>
        public static void Settle()
        {
            // Any busy pool thread restarts the 200 ms quiet window.
            DateTime quietSince = DateTime.Now, until = DateTime.Now.AddSeconds(30);
            while (DateTime.Now - quietSince < TimeSpan.FromMilliseconds(200))
            {
                Assert.True(DateTime.Now < until, "thread-pool workers still busy after 30 s");
                Application.DoEvents();
                Thread.Sleep(20);
                int available, io, max;
                ThreadPool.GetAvailableThreads(out available, out io);
                ThreadPool.GetMaxThreads(out max, out io);
                // Fewer available threads than the maximum means at least one worker is still
                // running.
                if (available < max) quietSince = DateTime.Now;
            }
        }

        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>A private field of the program's object, as the tests read the program's own state.</summary>
        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, Any).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, Any).SetValue(target, value);
        }

        /// <summary>Calls the program's own (private) method by name and arity, searching base types too.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            // A Type target reaches static methods. Matching goes by name and argument count only,
            // and the first match found wins.
            for (Type t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(Any))
                    if (m.Name == method && m.GetParameters().Length == args.Length)
                        return m.Invoke(m.IsStatic ? null : target, args);
            throw new MissingMethodException(method);
        }

        /// <summary>Raises the control's Click / DoubleClick handlers (PerformClick does nothing on a form that is not shown).</summary>
        public static void Raise(Control control, string onEvent)
        {
            // OnClick and OnDoubleClick are protected, so they are reached through reflection.
            typeof(Control).GetMethod(onEvent, Any).Invoke(control, new object[] { EventArgs.Empty });
        }

        public static bool PumpUntil(Func<bool> done)
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                // This returns false instead of throwing, so the caller can fail with its own
                // message.
                if (DateTime.Now > until) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static IEnumerable<Control> All(Control parent)
        {
            // The walk is depth-first, with each control listed before its children.
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }
    }
}
