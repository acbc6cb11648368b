// Stand-in HID controllers (this machine has none), on HidSharp's own types, in place of DeviceList.Local.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HidSharp;

namespace HotasProfiler.StandIns
{
    internal sealed class StandInDeviceList : DeviceList
    {
        public List<StandInDevice> Devices { get; }

        public StandInDeviceList(IEnumerable<StandInDevice> devices) { Devices = devices.ToList(); }

        // The devices described in deviceFolder, each with an empty input file in inputFolder.
        public static StandInDeviceList FromFolder(string deviceFolder, string inputFolder)
        {
            Directory.CreateDirectory(inputFolder);
            return new StandInDeviceList(Directory.GetFiles(deviceFolder, "*.txt").OrderBy(f => f).Select(f =>
            {
                var fields = File.ReadAllLines(f).Where(l => !l.StartsWith("#") && l.Contains(":"))
                    .ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim());
                var input = Path.Combine(inputFolder, Path.GetFileNameWithoutExtension(f) + ".input");
                File.WriteAllText(input, "");
                return new StandInDevice(fields["product"], int.Parse(fields["vendor"], NumberStyles.HexNumber),
                    int.Parse(fields["product_id"], NumberStyles.HexNumber), Hex(fields["descriptor"]), fields["busy"] == "yes", input);
            }));
        }

        // Replaces HidSharp's list of this computer's devices (its setter is private).
        public void Install() => typeof(DeviceList).GetProperty(nameof(Local)).SetValue(null, this);

        public override IEnumerable<Device> GetAllDevices() => Devices;

        public override bool AreDriversBeingInstalled => false;

        public static byte[] Hex(string text) =>
            text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray();
    }

    internal sealed class StandInDevice : HidSharp.HidDevice
    {
        readonly string product;
        readonly byte[] descriptor;
        readonly bool busy;

        public string InputPath { get; }

        public StandInDevice(string product, int vendorId, int productId, byte[] descriptor, bool busy, string inputPath)
        {
            this.product = product;
            VendorID = vendorId;
            ProductID = productId;
            this.descriptor = descriptor;
            this.busy = busy;
            InputPath = inputPath;
        }

        public override int VendorID { get; }
        public override int ProductID { get; }
        public override int ReleaseNumberBcd => 0x100;
        public override string DevicePath => "stand-in:" + InputPath;

        public override string GetProductName(GetStringFlags flags) => product;
        public override string GetFriendlyName() => product;
        public override string GetFileSystemName() => InputPath;
        public override byte[] GetRawReportDescriptor() => descriptor;
        public override int GetMaxInputReportLength() => GetReportDescriptor().MaxInputReportLength;
        /// <summary>
        /// Output and feature report lengths are fixed at 0 here, whatever the descriptor declares,
        /// whereas a real HidSharp device reports its own lengths.
        /// </summary>
        public override int GetMaxOutputReportLength() => 0;
        public override int GetMaxFeatureReportLength() => 0;

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration configuration) =>
            busy ? throw new IOException(product + " is in use by another program.") : new StandInStream(this);
    }

    // Reads the device's input file from where it ended when opened, one report a line.
    internal sealed class StandInStream : HidStream
    {
        readonly string path;
        long position;
        bool closed;

        public StandInStream(StandInDevice device) : base(device)
        {
            path = device.InputPath;
            // Reads hex lines appended to the input file after the stream opened, whereas HidSharp
            // reads from the device.
            position = new FileInfo(path).Length;
        }

        public override int ReadTimeout { get; set; } = 3000;
        public override int WriteTimeout { get; set; } = 3000;

        public override int Read(byte[] buffer, int offset, int count)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ReadTimeout);
            while (true)
            {
                if (closed) throw new ObjectDisposedException(nameof(StandInStream));
                var line = NextLine();
                if (line == null)
                {
                    if (ReadTimeout >= 0 && DateTime.UtcNow > until) throw new TimeoutException();
                    Thread.Sleep(20);
                    continue;
                }
                var report = StandInDeviceList.Hex(line);
                if (report.Length == 0) continue;
                int n = Math.Min(count, report.Length);
                Array.Copy(report, 0, buffer, offset, n);
                return n;
            }
        }

        string NextLine()
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                f.Position = position;
                var rest = new byte[f.Length - position];
                int n = f.Read(rest, 0, rest.Length);
                int end = Array.IndexOf(rest, (byte)'\n', 0, n);
                if (end < 0) return null;
                position += end + 1;
                return Encoding.ASCII.GetString(rest, 0, end);
            }
        }

        protected override void Dispose(bool disposing)
        {
            closed = true;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Writes and feature reports do nothing here, whereas HidSharp's streams send them to the
        /// device.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) { }
        public override void GetFeature(byte[] buffer, int offset, int count) { }
        public override void SetFeature(byte[] buffer, int offset, int count) { }
    }
}
