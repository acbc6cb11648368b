// Runs the program with the stand-in controllers and upload server ("no-server": without it; "server": it alone).
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;

namespace HotasProfiler.StandIns
{
    internal static class Launcher
    {
        [STAThread]
        static void Main(string[] args)
        {
            var mode = args.FirstOrDefault() ?? "";
            var port = new Uri(ConfigurationManager.AppSettings["UploadUrl"]).Port;
            var store = Path.Combine(Path.GetTempPath(), "hotas-upload-server");
            if (mode == "server")
            {
                using (new UploadServer(port, store))
                {
                    Console.WriteLine($"Upload server on port {port}; received profiles are stored in {store}");
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            var list = StandInDeviceList.FromFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices"),
                Path.Combine(Path.GetTempPath(), "hotas-stand-ins"));
            list.Install();
            foreach (var d in list.Devices)
                Console.WriteLine($"{d.GetProductName()}: append input reports, one line of hex each, to {d.InputPath}");
            using (mode == "no-server" ? null : new UploadServer(port, store))
            {
                Console.WriteLine(mode == "no-server" ? "No upload server started." : $"Upload server on port {port}; received profiles are stored in {store}");
                Program.Main();
            }
        }
    }
}
