/*
 * Enumerates HID devices and keeps those whose top-level items carry a joystick, game pad or
 * multi-axis usage. The input fields of those items become InputControl entries. An element
 * becomes a control when its usage is a button, a hat, a Generic Desktop axis or a Simulation
 * control, and is dropped otherwise. A device whose descriptor cannot be read, or a failing device
 * list, just yields fewer devices or none.
 */
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace HotasProfiler
{
    // Lists the connected game controllers; keyboards, mice and everything else are left out.
    internal static class HidScanner
    {
        // Generic Desktop application collections: Joystick, Game Pad, Multi-axis Controller.
        static readonly uint[] GameCollections = { 0x00010004, 0x00010005, 0x00010008 };

        /// <summary>
        /// Indexed by usage minus 0x30, so X is at 0x30 and Wheel at 0x38.
        /// </summary>
        static readonly string[] DesktopAxes = { "X axis", "Y axis", "Z axis", "Rx axis", "Ry axis", "Rz axis", "Slider", "Dial", "Wheel" };

        /// <summary>
        /// Names for a few Simulation Controls page usages; any other usage on that page is named
        /// by its hex id.
        /// </summary>
        static readonly Dictionary<int, string> Simulation = new Dictionary<int, string>
        {
            [0xB0] = "Aileron", [0xB8] = "Elevator", [0xBA] = "Rudder", [0xBB] = "Throttle", [0xC4] = "Accelerator", [0xC5] = "Brake",
        };

        public static List<HidDevice> Scan()
        {
            var found = new List<HidDevice>();
            try
            {
                foreach (var source in DeviceList.Local.GetHidDevices())
                {
                    try
                    {
                        // Usages are 32-bit with the page in the high half. Only the game items
                        // are kept, so other collections of a composite device add no controls.
                        var items = source.GetReportDescriptor().DeviceItems
                            .Where(i => i.Usages.GetAllValues().Any(GameCollections.Contains)).ToList();
                        if (items.Count == 0) continue;
                        found.Add(new HidDevice
                        {
                            Key = source.DevicePath,
                            Product = source.GetProductName(),
                            VendorId = source.VendorID,
                            ProductId = source.ProductID,
                            Source = source,
                            Controls = items.SelectMany(ControlsOf).ToList(),
                        });
                    }
                    catch { } // unreadable device: left out
                }
            }
            catch { } // no device list at all
            // Sorted by product name and then by device path, so the order repeats between scans.
            return found.OrderBy(d => d.Product).ThenBy(d => d.Key).ToList();
        }

        static IEnumerable<InputControl> ControlsOf(DeviceItem item)
        {
            // Constant fields, such as padding, are skipped.
            foreach (var data in item.InputReports.SelectMany(r => r.DataItems).Where(d => !d.IsConstant))
            {
                if (data.IsArray) // each Button-page usage of an array is one button
                {
                    // Index -1 marks a control that is read from the array's set of pressed usages
                    // rather than from an element.
                    foreach (var usage in data.Usages.GetAllValues().Where(u => u >> 16 == 9))
                        yield return New(usage, data, -1);
                    continue;
                }
                for (int i = 0; i < data.ElementCount; i++)
                {
                    // An element without a usage gets 0, which is page 0, and New rejects it.
                    var c = New(data.Usages.GetValuesFromIndex(i).FirstOrDefault(), data, i);
                    if (c != null) yield return c;
                }
            }
        }

        static InputControl New(uint usage, DataItem data, int index)
        {
            // Example: 0x00010030 splits into page 1 and id 0x30, the X axis; 0x00090005 splits
            // into page 9 and id 5, Button 5.
            int page = (int)(usage >> 16), id = (int)(usage & 0xFFFF);
            ControlKind kind;
            string friendly;
            if (page == 9) { kind = ControlKind.Button; friendly = $"Button {id}"; }
            else if (page == 1 && id == 0x39) { kind = ControlKind.Hat; friendly = "Hat switch"; }
            else if (page == 1 && id >= 0x30 && id <= 0x38) { kind = ControlKind.Axis; friendly = DesktopAxes[id - 0x30]; }
            else if (page == 2) { kind = ControlKind.Axis; friendly = Simulation.TryGetValue(id, out var n) ? n : $"Simulation control {id:X2}"; }
            else return null;
            return new InputControl
            {
                Kind = kind, UsagePage = page, Usage = id, Friendly = friendly,
                LogicalMin = data.LogicalMinimum, LogicalMax = data.LogicalMaximum, Item = data, Index = index,
            };
        }
    }
}
