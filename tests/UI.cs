using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Bravibex.Tests
{
    /// <summary>
    /// Drives forms as an operator would: pumps the message loop, reads controls and clicks
    /// buttons, and answers modal dialogs once they are shown.
    /// </summary>
    internal static class UI
    {
        public static void Pump(Func<bool> until, int timeoutMs = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until())
            {
                Application.DoEvents();
                Thread.Sleep(10);
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    throw new TimeoutException("condition not reached");
                }
            }
        }

        public static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static void Click(object form, string button)
        {
            Get<Button>(form, button).PerformClick();
        }

        /// <summary>
        /// Runs action on the first visible form of type T, checking every 50 ms on this
        /// thread's message loop (so also inside a ShowDialog).
        /// </summary>
        public static void OnShown<T>(Action<T> action) where T : Form
        {
            OnShown(x => x is T, x => action((T)x));
        }

        /// <summary>
        /// Answers the next message box with the button of the given text and hands its text on.
        /// </summary>
        public static void AnswerMessageBox(string button, Action<string> seen = null)
        {
            OnShown(x => x.GetType().Name == "MessageBoxForm", form =>
            {
                seen?.Invoke(Get<string>(form, "msgbox_text"));
                form.Controls.OfType<Button>().First(x => x.Text == button).PerformClick();
            });
        }

        private static void OnShown(Func<Form, bool> match, Action<Form> action)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && match(x));
                if (form != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    // Posted rather than run in the tick: Mono fires no timers in a modal loop
                    // that a tick handler opens.
                    form.BeginInvoke((MethodInvoker)(() => action(form)));
                }
            };
            timer.Start();
        }
    }
}
