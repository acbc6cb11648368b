using System.Collections.Generic;
using System.Linq;
using HidSharp.Reports;

namespace HotasProfiler
{
    internal enum ControlKind { Axis, Button, Hat }

    // One game controller found by HidScanner.
    internal sealed class HidDevice
    {
        public string Key { get; set; } // the OS device path: tells devices apart between scans, never shared
        public string Product { get; set; }
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public HidSharp.HidDevice Source { get; set; }
        public List<InputControl> Controls { get; set; } = new List<InputControl>();
        public bool Selected { get; set; } = true;

        public int Axes => Controls.Count(c => c.Kind == ControlKind.Axis);
        public int Buttons => Controls.Count(c => c.Kind == ControlKind.Button);
        public int Hats => Controls.Count(c => c.Kind == ControlKind.Hat);

        public string Summary() =>
            $"{Axes} {(Axes == 1 ? "axis" : "axes")} · {Buttons} {(Buttons == 1 ? "button" : "buttons")} · {Hats} {(Hats == 1 ? "hat" : "hats")}";
    }

    // One axis, button or hat, with what the user said and what was seen of it.
    internal sealed class InputControl
    {
        public ControlKind Kind { get; set; }
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        public int LogicalMin { get; set; }
        public int LogicalMax { get; set; }
        public string Friendly { get; set; }
        public DataItem Item { get; set; } // where its value sits in the input report
        public int Index { get; set; }     // element of Item; -1 for a button of an array item

        public string Status { get; set; } = "declared";
        public string Label { get; set; }
        public bool Handled { get; set; }
        public List<string> Dirs { get; } = new List<string>();
        public int? ObsMin { get; set; }
        public int? ObsMax { get; set; }
        public bool NeutralSeen { get; set; }
    }
}
