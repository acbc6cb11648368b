using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using HotasProfiler.StandIns;
using Xunit;

namespace HotasProfiler.Tests
{
    public class ScannerTests
    {
        [Fact]
        public void ListsGameControllersWithTheirControls()
        {
            Ui.Devices();
            var found = HidScanner.Scan();
            Assert.Equal(new[] { "Stand-in Flight Stick", "Stand-in Rudder Pedals", "Stand-in Throttle" }, found.Select(d => d.Product)); // no keyboard
            Assert.Equal(found.Select(d => d.Key), HidScanner.Scan().Select(d => d.Key));
            Assert.Equal(3, found.Select(d => d.Key).Distinct().Count());

            var stick = found[0];
            Assert.Equal(new[] { "X axis", "Y axis", "Rz axis", "Hat switch" }.Concat(Enumerable.Range(1, 12).Select(i => $"Button {i}")),
                stick.Controls.Select(c => c.Friendly)); // the padding bits are no control
            Assert.Equal(new[] { ControlKind.Axis, ControlKind.Axis, ControlKind.Axis, ControlKind.Hat, ControlKind.Button }, stick.Controls.Take(5).Select(c => c.Kind).ToArray());
            Assert.Equal((0, 7), (stick.Controls[3].LogicalMin, stick.Controls[3].LogicalMax));
            Assert.Equal(new[] { "Rudder", "X axis", "Y axis" }, found[1].Controls.Select(c => c.Friendly));
            Assert.Equal(new[] { "Throttle", "Z axis", "Slider", "Dial" }, found[2].Controls.Where(c => c.Kind == ControlKind.Axis).Select(c => c.Friendly));
            Assert.Equal((0x044F, 0xB10B, 2, 0xBB), (found[2].VendorId, found[2].ProductId, found[2].Controls[0].UsagePage, found[2].Controls[0].Usage));
        }

        [Fact]
        public void LeavesOutAnUnreadableDeviceAndReadsArrayButtons()
        {
            var unreadable = new StandInDevice("Broken", 1, 2, null, false, "broken.input");
            // A game pad whose two buttons come as an array of one index, 1 for the first.
            var input = Path.GetTempFileName();
            var pad = new StandInDevice("Pad", 1, 3, StandInDeviceList.Hex("05 01 09 05 A1 01 05 09 19 01 29 02 15 01 25 02 75 08 95 01 81 00 C0"), false, input);
            new StandInDeviceList(new[] { unreadable, pad }).Install();
            var found = HidScanner.Scan().Single();
            Assert.Equal(new[] { "Button 1", "Button 2" }, found.Controls.Select(c => c.Friendly));

            var detected = new BlockingCollection<InputControl>();
            var listener = new ControlListener();
            listener.Detected += (_, c) => detected.Add(c);
            listener.Start(new[] { found });
            listener.Resume();
            File.AppendAllText(input, "00 02\n");
            Assert.True(detected.TryTake(out var button, 2000));
            Assert.Equal("Button 2", button.Friendly);
            listener.Dispose();
        }
    }
}
