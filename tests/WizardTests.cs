using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using HotasProfiler.StandIns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HotasProfiler.Tests
{
    // One test a job, through the wizard as the user meets it.
    public class WizardTests
    {
        [Fact]
        public void StartOpensTheWizard()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HotasProfiler.exe");
            using (var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                bool crashed = p.WaitForExit(4000);
                if (!crashed) p.Kill();
                Assert.False(crashed, p.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void FindControllers()
        {
            Ui.Devices("none");
            var f = Ui.Open();
            Assert.True(Ui.Shows(f, "No HOTAS devices found yet"));
            Assert.False(Ui.Find<Button>(f, "Next").Enabled);

            Ui.Devices("Stick", "Throttle", "Pedals", "Keyboard");
            f.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(f, new object[] { Message.Create(f.Handle, 0x0219, IntPtr.Zero, IntPtr.Zero) }); // WM_DEVICECHANGE
            Assert.True(Ui.Pump(() => Ui.Find<ListView>(f)?.Items.Count == 3));
            var list = Ui.Find<ListView>(f);
            Assert.Equal(new[] { "Stand-in Flight Stick", "Stand-in Rudder Pedals", "Stand-in Throttle" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal("3 axes · 12 buttons · 1 hat", list.Items[0].SubItems[1].Text);
            Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.True(i.Checked));

            foreach (ListViewItem i in list.Items) i.Checked = false;
            Assert.False(Ui.Find<Button>(f, "Next").Enabled);
            list.Items[2].Checked = true;
            Ui.Click(f, "Scan again");
            Assert.Equal(new[] { false, false, true }, list.Items.Cast<ListViewItem>().Select(i => i.Checked));

            Ui.Click(f, "Next");
            Assert.True(Ui.Shows(f, "1 controller(s) selected"));
            Ui.Click(f, "Back");
            Assert.True(Ui.Find<ListView>(f).Items[2].Checked);
            f.Dispose();
        }

        [Fact]
        public void LabelControls()
        {
            Ui.Devices("Pedals");
            var f = Ui.Open();
            Ui.Click(f, "Next");
            Ui.Click(f, "Help label the controls");
            Assert.True(Ui.Shows(f, "We couldn't listen to your controllers"));
            f.Dispose();

            var stick = Ui.Devices("Stick").Devices[0];
            f = Ui.Open();
            Ui.Click(f, "Next");
            Ui.Click(f, "Help label the controls");
            Assert.True(Ui.Pump(() => Ui.Shows(f, "Listening")));
            Ui.Send(stick, "00 00 02 00 02 80 08 00 00");
            Ui.Send(stick, "00 FF 03 00 02 80 08 00 00");
            Assert.True(Ui.Pump(() => Ui.Shows(f, "X axis on “Stand-in Flight Stick”. What is it?")));
            Ui.Click(f, "Roll (stick left/right)");
            Assert.True(Ui.Shows(f, "Saved."));
            Assert.True(Ui.Shows(f, "1 named · 1 of 16 controls seen"));

            Ui.Send(stick, "00 FF 03 00 02 80 08 03 00");
            Assert.True(Ui.Pump(() => Ui.Shows(f, "More than one input changed")));
            Ui.Send(stick, "00 FF 03 00 02 80 08 00 00");
            Ui.Pump(() => false, 500);
            Ui.Send(stick, "00 FF 03 00 02 80 08 04 00");
            Assert.True(Ui.Pump(() => Ui.Shows(f, "Button 3 on")));
            Ui.Click(f, "Other…");
            Ui.Click(f, "Use this name");
            Assert.True(Ui.Shows(f, "Button 3 on"));
            Ui.Find<TextBox>(f).Text = "  Pinky\t switch ";
            Ui.Click(f, "Use this name");
            Ui.Click(f, "Undo last");
            Assert.True(Ui.Shows(f, "Undone: Button 3"));
            Ui.Send(stick, "00 FF 03 00 02 80 08 00 00");
            Assert.True(Ui.Pump(() => Ui.Shows(f, "Button 3 on")));
            Ui.Click(f, "I don't know");
            Assert.True(Ui.Shows(f, "1 named · 2 of 16 controls seen"));
            Ui.Click(f, "Finish");
            Assert.True(Ui.Shows(f, "Review and share"));
            Assert.True(Ui.Shows(f, "1 controller(s): Stand-in Flight Stick\n3 axes · 12 buttons · 1 hat · 1 named by you"));
            f.Dispose();
        }

        [Fact]
        public void ReviewPreviewSaveAndCloseGuard()
        {
            Config.UploadUrl = "";
            Ui.Devices("Stick", "Throttle");
            var f = Ui.Open();
            Ui.Click(f, "Next");
            Ui.Click(f, "Quick share");
            Assert.True(Ui.Shows(f, "2 controller(s): Stand-in Flight Stick, Stand-in Throttle\n7 axes · 20 buttons · 1 hat"));
            Assert.True(Ui.Shows(f, "Online sharing is not switched on"));
            Assert.False(Ui.Find<Button>(f, "Submit profile").Enabled);

            string preview = null, message = null;
            Ui.WithDialog(() => Ui.Click(f, "Preview exactly what will be shared"), d => { preview = Ui.Find<TextBox>(d).Text; d.Close(); });
            Assert.Equal("quick", (string)JObject.Parse(preview)["mode"]);

            Ui.WithDialog(() => f.Close(), d => Ui.Click(d, "No"));
            Assert.False(f.IsDisposed);

            Ui.WithDialog(() => Ui.Click(f, "Save file instead"), d => Save(d, "/" + new string('x', 300)),
                error =>
                {
                    message = (string)error.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(error);
                    error.Close();
                });
            Assert.StartsWith("Couldn't save the file: ", message);
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            Ui.WithDialog(() => Ui.Click(f, "Save file instead"), d => Save(d, path));
            Assert.Equal(preview, File.ReadAllText(path).Replace("\n", "\r\n"));
            Assert.True(Ui.Shows(f, "Saved. Thank you!"));
            File.Delete(path);

            Ui.Click(f, "Back");
            Assert.True(Ui.Shows(f, "How much would you like to share?"));
            Ui.Click(f, "Quick share");
            f.Close();
            Assert.True(f.IsDisposed);
        }

        static void Save(Form dialog, string path)
        {
            dialog.Controls.OfType<ComboBox>().First(c => c.Text.EndsWith(".json") && c.Text.Contains("hotas")).Text = path;
            Ui.Click(dialog, "Save");
        }

        [Fact]
        public void Submit()
        {
            var port = FreePort();
            Config.UploadUrl = $"http://127.0.0.1:{port}/profiles";
            Ui.Devices("Stick");
            var f = Ui.Open();
            Ui.Click(f, "Next");
            Ui.Click(f, "Quick share");
            var hold = new TcpListener(IPAddress.Loopback, port);
            hold.Start();
            var sending = (Task)typeof(MainForm).GetMethod("DoSubmit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
            Ui.Click(f, "Back"); // while the upload waits
            hold.Stop();
            Assert.True(Ui.Pump(() => sending.IsCompleted, 30000));
            Assert.Null(sending.Exception);
            Ui.Click(f, "Quick share");
            var submit = Ui.Find<Button>(f, "Submit profile");
            Assert.False(submit.Enabled);
            Ui.Find<CheckBox>(f, "I agree").Checked = true;
            Assert.True(submit.Enabled);
            Ui.Find<CheckBox>(f, "I'd like to apply").Checked = true;
            Ui.Find<TextBox>(f).Text = "pilot@example";
            Assert.False(submit.Enabled);
            Assert.True(Ui.Shows(f, "Enter an email address"));
            Ui.Find<TextBox>(f).Text = "pilot@example.org";

            Ui.Click(f, "Submit profile");
            Assert.True(Ui.Pump(() => Ui.Shows(f, "Upload didn't complete"), 30000));
            var store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (var server = new UploadServer(port, store))
            {
                Ui.Click(f, "Retry");
                Assert.True(Ui.Pump(() => Ui.Shows(f, "Profile received. Contribution ID: hp-"), 30000));
            }
            var sent = Directory.GetFiles(store, "*.json").Single();
            var id = Path.GetFileNameWithoutExtension(sent);
            var copy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Flight Control HOTAS Profiler", $"hotas-hardware-profile-v1-{id}.json");
            Assert.True(JToken.DeepEquals(JObject.Parse(File.ReadAllText(sent)), JObject.Parse(File.ReadAllText(copy))));
            Assert.Equal("pilot@example.org", File.ReadAllText(Path.Combine(store, id + ".email.txt")));
            Assert.DoesNotContain("pilot@", File.ReadAllText(sent));
            File.Delete(copy);
            f.Close();
            Assert.True(f.IsDisposed);
        }

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
