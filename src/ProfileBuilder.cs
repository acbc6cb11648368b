using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;

namespace HotasProfiler
{
    // A JSON object that keeps its members in the order they were added.
    internal sealed class JObj : OrderedDictionary { }

    // Builds the hardware profile that is previewed, saved and uploaded. Nothing that identifies the user goes in it.
    internal static class ProfileBuilder
    {
        public static JObj Build(IEnumerable<HidDevice> devices, string mode) => new JObj
        {
            ["schema"] = "hotas-hardware-profile",
            ["schema_version"] = 1,
            ["mode"] = mode,
            ["devices"] = devices.Select(d => new JObj
            {
                ["vendor_id"] = d.VendorId,
                ["product_id"] = d.ProductId,
                ["product"] = d.Product,
                ["axes"] = d.Axes,
                ["buttons"] = d.Buttons,
                ["hats"] = d.Hats,
                ["controls"] = d.Controls.Select(c => Control(c, mode == "detailed")).ToList(),
            }).ToList(),
        };

        static JObj Control(InputControl c, bool detailed)
        {
            var o = new JObj { ["kind"] = c.Kind.ToString().ToLowerInvariant(), ["usage_page"] = c.UsagePage, ["usage"] = c.Usage };
            if (c.Kind != ControlKind.Button) { o["logical_min"] = c.LogicalMin; o["logical_max"] = c.LogicalMax; }
            if (!detailed) return o;
            o["status"] = c.Status;
            if (c.Label != null) o["label"] = c.Label;
            if (c.ObsMin != null) { o["observed_min"] = c.ObsMin; o["observed_max"] = c.ObsMax; }
            if (c.Dirs.Count > 0) o["directions_seen"] = c.Dirs.ToList();
            o["neutral_seen"] = c.NeutralSeen;
            return o;
        }

        // Indented, with "\n" line breaks on every system (line breaks inside strings are escaped).
        public static string ToJson(JObj profile) => JsonConvert.SerializeObject(profile, Formatting.Indented).Replace("\r\n", "\n");
    }
}
