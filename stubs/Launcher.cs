// Runs the program here with the stand-ins: the stand-in controllers in place of HidSharp's device list and the
// stand-in upload server at this launcher's UploadUrl (the program reads the launcher's configuration file).
//   HotasStandIns.exe             stand-in controllers, upload server and the program
//   HotasStandIns.exe no-server   stand-in controllers and the program, no upload server
//   HotasStandIns.exe server      the upload server alone, until stopped (Ctrl+C)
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
