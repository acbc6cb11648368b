using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HotasProfiler.Tests
{
    public class SubmitTests
    {
        // Submits to a server that answers once with status and answer; gives back what it was sent.
        static async Task<(bool Ok, string Id, JObject Sent)> Submit(int status, string answer, bool beta)
        {
            int port = WizardTests.FreePort();
            Config.UploadUrl = $"http://127.0.0.1:{port}/profiles";
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            var served = Task.Run(() =>
            {
                var c = server.GetContext();
                var sent = JObject.Parse(new StreamReader(c.Request.InputStream).ReadToEnd());
                var bytes = Encoding.UTF8.GetBytes(answer);
                c.Response.StatusCode = status;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
                return sent;
            });
            var r = await Submitter.SubmitAsync(new JObject { ["mode"] = "quick" }, beta, beta ? "a@b.org" : null, "client-1");
            var body = await served;
            server.Close();
            return (r.Ok, r.ContributionId, body);
        }

        [Fact]
        public async Task SendsTheEmailBesideTheProfileAndNeedsAnIdFromA2xx()
        {
            var r = await Submit(200, "{\"contribution_id\":\"hp-1\"}", true);
            Assert.Equal((true, "hp-1"), (r.Ok, r.Id));
            Assert.Equal(JObject.Parse("{client_id:'client-1',profile:{mode:'quick'},beta:true,email:'a@b.org'}"), r.Sent, JToken.EqualityComparer);
            Assert.Null((await Submit(201, "{\"contribution_id\":\"hp-2\"}", false)).Sent["email"]);
            Assert.False((await Submit(500, "{\"contribution_id\":\"hp-3\"}", false)).Ok);
            Assert.False((await Submit(200, "{}", false)).Ok);
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("/profiles", false)]
        [InlineData("ftp://127.0.0.1/profiles", false)]
        [InlineData("https://127.0.0.1/profiles", true)]
        public void UploadNeedsAnAbsoluteHttpAddress(string url, bool enabled)
        {
            Config.UploadUrl = url;
            Assert.Equal(enabled, Config.UploadEnabled);
        }
    }
}
