using System.Collections.Concurrent;
using System.Linq;
using Xunit;

namespace HotasProfiler.Tests
{
    public class ListenerTests
    {
        [Fact]
        public void DetectsOneActivatedControlAndFollowsIt()
        {
            var stick = Ui.Devices("Stick").Devices[0];
            var device = HidScanner.Scan().Single();
            var events = new BlockingCollection<string>();
            var listener = new ControlListener();
            listener.Detected += (d, c) => events.Add("detected " + c.Friendly);
            listener.Ambiguous += () => events.Add("ambiguous");
            listener.Tracked += c => events.Add("tracked " + c.Friendly);
            listener.Start(new[] { device });
            string Next(string report)
            {
                Ui.Send(stick, report);
                return events.TryTake(out var e, 1500) ? e : "nothing";
            }

            Assert.Equal("nothing", Next("00 FF 03 00 02 80 08 00 00")); // before Resume
            listener.Resume(); // X at 1023 is its rest
            Assert.Equal("nothing", Next("00 40 03 00 02 80 08 00 00")); // under a fifth of the range
            Assert.Equal("detected X axis", Next("00 00 00 00 02 80 08 00 00"));
            Assert.Equal("tracked X axis", Next("00 FF 03 00 02 80 08 00 00"));
            var x = device.Controls[0];
            Assert.Equal((0, 1023, true), (x.ObsMin, x.ObsMax, x.NeutralSeen));

            x.Handled = true;
            listener.Resume();
            Assert.Equal("detected Hat switch", Next("00 00 00 00 02 80 02 00 00")); // X moved too, but is handled
            Assert.Equal("tracked Hat switch", Next("00 00 00 00 02 80 03 00 00"));
            Assert.Equal("tracked Hat switch", Next("00 00 00 00 02 80 08 00 00"));
            Assert.Equal(new[] { "right", "down-right" }, device.Controls[3].Dirs);
            Assert.True(device.Controls[3].NeutralSeen);

            listener.Dispose();
            listener.Resume();
            Assert.Equal("nothing", Next("00 00 00 00 02 80 08 01 00"));
        }
    }
}
