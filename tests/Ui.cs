/*
 * Runs one background STA thread with a WinForms message loop around a hidden host form, and moves
 * test actions onto that thread through the form's Invoke and BeginInvoke. Until polls from the
 * calling thread, so waits never block the UI thread. Field and AnswerMessageBox reach private
 * fields by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // One UI thread with a message loop for all window tests (Xvfb gives the display).
    public static class Ui
    {
        private static readonly Form _host;

        static Ui()
        {
            var ready = new ManualResetEvent(false);
            Form host = null;
            var t = new Thread(() =>
            {
                host = new Form();
                // Reading Handle creates the window handle, which Invoke needs before
                // Application.Run starts pumping.
                var h = host.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // The static constructor blocks until the host form exists, so the first Do never sees
            // a null form.
            ready.WaitOne();
            _host = host;
        }

        public static T Do<T>(Func<T> f) { return (T)_host.Invoke(f); }

        public static void Do(Action a) { _host.Invoke(a); }

        /// <summary>
        /// Post does not wait; it is used when the action opens a modal box that a blocking Do
        /// would wait on.
        /// </summary>
        public static void Post(Action a) { _host.BeginInvoke(a); }

        public static T Field<T>(object o, string name)
        {
            // Only instance non-public fields declared on the runtime type are found; an unknown
            // name makes GetValue throw on null.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Until(Func<bool> cond, int ms = 15000)
        {
            var w = Stopwatch.StartNew();
            while (!cond() && w.ElapsedMilliseconds < ms) Thread.Sleep(50);
            // The condition is checked once more after the loop, so a late success still passes.
            Assert.True(cond(), "condition not reached in time");
        }

        // Answers the message box that is open: presses the button, returns its text.
        public static string AnswerMessageBox(string button)
        {
            Form box = null;
            Until(() => (box = Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible))) != null);
            string text = Field<string>(box, "msgbox_text");
            // Invoke on the box itself, because the box's modal loop runs on the UI thread.
            box.Invoke(new Action(() => box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick()));
            return text;
        }

        public static string DevicesFile { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/devices.ini"); } }

        // The stand-in server of the upgrade tests.
        public static string Machines { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../machines.ini"); } }
    }
}
