using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HotasProfiler.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void QuickHoldsTheHardwareAndDetailedAddsWhatWasSeen()
        {
            Ui.Devices("Stick");
            var d = HidScanner.Scan().Single();
            d.Product = "Stick \"Pro\"\n\t\u0001\\";
            var hat = d.Controls[3];
            hat.Status = "identified";
            hat.Label = "Main hat";
            hat.Dirs.Add("up");
            var quick = JObject.Parse(ProfileBuilder.ToJson(ProfileBuilder.Build(new[] { d }, "quick")));
            var text = ProfileBuilder.ToJson(ProfileBuilder.Build(new[] { d }, "detailed"));
            var detailed = JObject.Parse(text);

            Assert.Equal(new[] { "schema", "schema_version", "mode", "devices" }, detailed.Properties().Select(p => p.Name));
            Assert.Equal(new[] { "vendor_id", "product_id", "product", "axes", "buttons", "hats", "controls" }, ((JObject)detailed["devices"][0]).Properties().Select(p => p.Name));
            Assert.Equal(d.Product, (string)quick["devices"][0]["product"]);
            Assert.Equal(JObject.Parse("{kind:'hat',usage_page:1,usage:57,logical_min:0,logical_max:7}"), quick["devices"][0]["controls"][3], JToken.EqualityComparer);
            Assert.Equal(JObject.Parse("{kind:'hat',usage_page:1,usage:57,logical_min:0,logical_max:7,status:'identified',label:'Main hat',directions_seen:['up'],neutral_seen:false}"),
                detailed["devices"][0]["controls"][3], JToken.EqualityComparer);
            Assert.DoesNotContain("\r", text);
            Assert.DoesNotContain(d.Key, text);
        }

        [Fact]
        public void SanitizeCleansATypedName()
        {
            Assert.Equal("", Sanitize.Text(null, 40));
            Assert.Equal("Pinky switch", Sanitize.Text(" \tPinky\u0007 \n switch\u0000 ", 40));
            Assert.Equal("ab", Sanitize.Text("ab   cd", 3));
        }
    }
}
