/*
 * Posts the profile as JSON, wrapped with the client id, and with the beta flag and email only
 * when applying. It then reads back a contribution id.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HotasProfiler
{
    // Uploads a profile to Config.UploadUrl. Never throws: any failure is just not Ok.
    internal static class Submitter
    {
        /// <summary>
        /// One client is shared by every upload; a request that takes over 20 seconds is cancelled
        /// and caught like any other failure.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public static async Task<(bool Ok, string ContributionId)> SubmitAsync(JObject profile, bool applyForBeta, string email, string clientId)
        {
            var body = new JObject { ["client_id"] = clientId, ["profile"] = profile };
            if (applyForBeta) { body["beta"] = true; body["email"] = email; } // beside the profile, never inside it
            try
            {
                using (var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"))
                using (var response = await Http.PostAsync(Config.UploadUrl, content))
                {
                    // The upload counts as Ok only for a success status whose reply has a
                    // non-empty contribution_id. A reply that is not JSON throws and is caught.
                    var id = response.IsSuccessStatusCode ? (string)JObject.Parse(await response.Content.ReadAsStringAsync())["contribution_id"] : null;
                    return (!string.IsNullOrEmpty(id), id);
                }
            }
            catch { return (false, null); }
        }
    }
}
