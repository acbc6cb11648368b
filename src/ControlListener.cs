/*
 * Opens each given controller on its own background thread and decodes every input report into the
 * latest value of each control. Those values are compared with a rest baseline. Resume arms
 * detection: in the next report where exactly one unhandled control differs from rest, Detected is
 * raised and that control becomes the followed one, while two or more raise Ambiguous. After that,
 * reports from the followed control's device update what was observed of it, and Tracked is raised
 * when something new appears. All shared state is guarded by gate, and the events are raised while
 * it is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HidSharp;

namespace HotasProfiler
{
    // Reads the selected controllers in the background and reports which single control the user activates.
    // Events are raised on the reading threads.
    internal sealed class ControlListener : IDisposable
    {
        const double AxisShare = 0.2; // an axis must move this share of its logical range to count

        static readonly string[] Directions = { "up", "up-right", "right", "down-right", "down", "down-left", "left", "up-left" };

        public event Action<HidDevice, InputControl> Detected;
        public event Action Ambiguous;
        public event Action<InputControl> Tracked;

        readonly object gate = new object();
        readonly List<HidStream> streams = new List<HidStream>();
        readonly List<HidDevice> readable = new List<HidDevice>();
        readonly Dictionary<InputControl, int?> values = new Dictionary<InputControl, int?>(); // null: a hat's null state
        /// <summary>
        /// Baseline for each control. Resume sets it, and for an axis with no reading yet, the
        /// first reading after Resume sets it.
        /// </summary>
        readonly Dictionary<InputControl, int?> rest = new Dictionary<InputControl, int?>();
        bool waiting, disposed;
        InputControl followed;

        public int ReadableCount => readable.Count;

        /// <summary>
        /// Devices that cannot be opened are skipped, so ReadableCount can be lower than the number
        /// of devices given. Each opened device gets one background thread.
        /// </summary>
        public void Start(IEnumerable<HidDevice> devices)
        {
            foreach (var d in devices)
            {
                if (!d.Source.TryOpen(out HidStream stream)) continue; // another program may hold it
                streams.Add(stream);
                readable.Add(d);
                new Thread(() => Read(d, stream)) { IsBackground = true, Name = "HID " + d.Product }.Start();
            }
        }

        // Takes the present values as rest and waits for the next activation.
        public void Resume()
        {
            lock (gate)
            {
                rest.Clear();
                foreach (var c in readable.SelectMany(d => d.Controls))
                    if (values.TryGetValue(c, out var v)) rest[c] = v;
                    else if (c.Kind == ControlKind.Button) rest[c] = 0;
                    else if (c.Kind == ControlKind.Hat) rest[c] = null; // centre
                followed = null;
                waiting = true;
            }
        }

        public void Dispose()
        {
            // disposed is set first, so a reading thread that times out or finishes a report
            // returns instead of reading on.
            lock (gate) disposed = true;
            foreach (var s in streams) s.Dispose();
        }

        void Read(HidDevice d, HidStream stream)
        {
            var reports = d.Controls.Select(c => c.Item.Report).Distinct().ToList();
            var buffer = new byte[d.Source.GetMaxInputReportLength()];
            while (true)
            {
                int n;
                try { n = stream.Read(buffer, 0, buffer.Length); }
                catch (TimeoutException) { if (disposed) return; continue; }
                catch { return; } // closed or unplugged
                var report = reports.FirstOrDefault(r => n > 0 && r.ReportID == buffer[0]); // report ID first, 0 without IDs
                if (report == null) continue;
                var seen = new Dictionary<(HidSharp.Reports.DataItem, int), int?>();
                var pressed = new HashSet<uint>(); // usages held by array items: each value indexes the usages from the logical minimum
                report.Read(buffer, 0, v =>
                {
                    if (v.DataItem.IsArray) pressed.UnionWith(v.DataItem.Usages.GetValuesFromIndex(v.DataIndex - v.DataItem.LogicalMinimum));
                    else seen[(v.DataItem, v.DataIndex)] = v.IsNull ? (int?)null : v.GetLogicalValue();
                });
                lock (gate)
                {
                    if (disposed) return;
                    foreach (var c in d.Controls.Where(c => c.Item.Report == report))
                        values[c] = c.Index < 0 ? (pressed.Contains((uint)(c.UsagePage << 16 | c.Usage)) ? 1 : 0)
                            : seen[(c.Item, c.Index)];
                    Check(d);
                }
            }
        }

        void Check(HidDevice d)
        {
            if (waiting)
            {
                foreach (var c in d.Controls.Where(c => c.Kind == ControlKind.Axis && !rest.ContainsKey(c) && values.ContainsKey(c)))
                    rest[c] = values[c]; // first value seen of an axis is its rest
                // Controls of all readable devices count, not only those of d, so a control left
                // away from rest on another device also makes the result ambiguous.
                var active = readable.SelectMany(x => x.Controls.Select(c => (x, c))).Where(p => !p.c.Handled && Active(p.c)).ToList();
                if (active.Count == 0) return;
                waiting = false;
                // After Ambiguous, followed stays null, so later reports change nothing until
                // Resume is called again.
                if (active.Count > 1) { Ambiguous?.Invoke(); return; }
                followed = active[0].c;
                followed.ObsMin = followed.ObsMax = null;
                followed.Dirs.Clear();
                followed.NeutralSeen = false;
                Follow();
                Detected?.Invoke(active[0].x, followed);
            }
            else if (followed != null && d.Controls.Contains(followed) && Follow())
                Tracked?.Invoke(followed);
        }

        bool Active(InputControl c)
        {
            if (!values.TryGetValue(c, out var v) || !rest.TryGetValue(c, out var r)) return false;
            if (c.Kind != ControlKind.Axis) return v != r;
            // Example: an axis of 0 to 1023 with rest 512 counts once it reads above 716 or below
            // 308, because the difference must exceed 0.2 × 1023 = 204.6.
            return v.HasValue && r.HasValue && Math.Abs(v.Value - r.Value) > AxisShare * (c.LogicalMax - c.LogicalMin);
        }

        // Records what the followed control does; true when something new was seen.
        bool Follow()
        {
            var c = followed;
            var v = values[c];
            bool changed = false;
            if (c.Kind == ControlKind.Axis && v.HasValue)
            {
                if (c.ObsMin == null || v < c.ObsMin) { c.ObsMin = v; changed = true; }
                if (c.ObsMax == null || v > c.ObsMax) { c.ObsMax = v; changed = true; }
            }
            if (c.Kind == ControlKind.Hat && v >= c.LogicalMin && v <= c.LogicalMax)
            {
                // The logical range is split into eight equal steps. A hat of 0 to 7 maps each
                // value to its own direction. A hat of 0 to 3 gives indices 0, 2, 4 and 6, which
                // are up, right, down and left. A null value fails the range test and adds
                // nothing.
                var dir = Directions[(v.Value - c.LogicalMin) * 8 / (c.LogicalMax - c.LogicalMin + 1)];
                if (!c.Dirs.Contains(dir)) { c.Dirs.Add(dir); changed = true; }
            }
            // Set the first time after detection that the control is back within its rest
            // condition.
            if (!c.NeutralSeen && !Active(c)) { c.NeutralSeen = true; changed = true; }
            return changed;
        }
    }
}
