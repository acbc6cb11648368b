/*
 * Turns the scanned devices into a JSON object with a fixed schema name and version. For each
 * device it lists the ids, name, control counts and, for each control, its kind, usage and logical
 * range. Only the mode "detailed" adds what the user set and what was observed, and ToJson then
 * renders the object as indented text.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HotasProfiler
{
    // Builds the hardware profile that is previewed, saved and uploaded. Nothing that identifies the user goes in it.
    internal static class ProfileBuilder
    {
        /// <summary>
        /// The mode string is written as given; any value other than "detailed" gives the short
        /// form.
        /// </summary>
        public static JObject Build(IEnumerable<HidDevice> devices, string mode) => new JObject
        {
            ["schema"] = "hotas-hardware-profile",
            ["schema_version"] = 1,
            ["mode"] = mode,
            ["devices"] = new JArray(devices.Select(d => new JObject
            {
                ["vendor_id"] = d.VendorId,
                ["product_id"] = d.ProductId,
                ["product"] = d.Product,
                ["axes"] = d.Axes,
                ["buttons"] = d.Buttons,
                ["hats"] = d.Hats,
                ["controls"] = new JArray(d.Controls.Select(c => Control(c, mode == "detailed"))),
            })),
        };

        static JObject Control(InputControl c, bool detailed)
        {
            var o = new JObject { ["kind"] = c.Kind.ToString().ToLowerInvariant(), ["usage_page"] = c.UsagePage, ["usage"] = c.Usage };
            // Buttons carry no logical range in the profile.
            if (c.Kind != ControlKind.Button) { o["logical_min"] = c.LogicalMin; o["logical_max"] = c.LogicalMax; }
            if (!detailed) return o;
            o["status"] = c.Status;
            if (c.Label != null) o["label"] = c.Label;
            // Follow sets both bounds together, so a set minimum implies a set maximum.
            if (c.ObsMin != null) { o["observed_min"] = c.ObsMin; o["observed_max"] = c.ObsMax; }
            if (c.Dirs.Count > 0) o["directions_seen"] = new JArray(c.Dirs);
            o["neutral_seen"] = c.NeutralSeen;
            return o;
        }

        // Indented, with "\n" line breaks on every system (line breaks inside strings are escaped).
        public static string ToJson(JObject profile) => profile.ToString(Formatting.Indented).Replace("\r\n", "\n");
    }
}
