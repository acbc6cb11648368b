using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HotasProfiler.StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HotasProfiler.Tests
{
    // Drives the wizard as a user would, with the stand-in controllers of stubs/devices.
    static class Ui
    {
        public static StandInDeviceList Devices(params string[] names)
        {
            var all = StandInDeviceList.FromFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices"),
                Path.Combine(Path.GetTempPath(), "hotas-tests-" + Guid.NewGuid().ToString("N")));
            var list = new StandInDeviceList(all.Devices.Where(d => names.Length == 0 || names.Any(n => d.GetProductName().Contains(n))));
            list.Install();
            return list;
        }

        public static MainForm Open()
        {
            var form = new MainForm();
            form.Show();
            Pump(() => false, 300);
            return form;
        }

        // Pumps messages until the condition holds (or the time runs out) and returns it.
        public static bool Pump(Func<bool> until, int ms = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!until() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(15); }
            return until();
        }

        public static T Find<T>(Control root, string text = "") where T : Control =>
            root.Controls.OfType<T>().FirstOrDefault(c => c.Visible && c.Text.StartsWith(text))
            ?? root.Controls.Cast<Control>().Select(c => Find<T>(c, text)).FirstOrDefault(c => c != null);

        public static bool Shows(Control root, string text) => Find<Control>(root, text) != null;

        public static void Click(Control root, string text)
        {
            var c = Find<Control>(root, text) ?? throw new Exception("nothing shows " + text);
            if (c is Button b) b.PerformClick(); else c.GetType().GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
            Pump(() => false, 100);
        }

        public static void Send(StandInDevice device, string report) => File.AppendAllText(device.InputPath, report + "\n");

        // While action runs, answers each modal dialog that opens with the next of answers.
        public static void WithDialog(Action action, params Action<Form>[] answers)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            var answered = new System.Collections.Generic.List<Form>();
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !answered.Contains(f));
                if (dialog == null || answered.Count == answers.Length) return;
                answered.Add(dialog);
                answers[answered.Count - 1](dialog);
            };
            timer.Start();
            action();
            timer.Dispose();
        }
    }
}
