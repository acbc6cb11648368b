// Stand-in for the upload server: stores each profile in a file of its own, a beta email in another.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace HotasProfiler.StandIns
{
    internal sealed class UploadServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public string Folder { get; }

        public UploadServer(int port, string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; } // stopped
                var (status, answer) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        (int, string) Answer(HttpListenerRequest request)
        {
            try
            {
                JObject body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = JObject.Parse(reader.ReadToEnd());
                if (request.HttpMethod != "POST" || !(body["profile"] is JObject profile)) return (400, "{}");
                // The same client id always gets the same contribution id, so a retry makes no duplicate.
                var clientId = (string)body["client_id"] ?? Guid.NewGuid().ToString();
                using (var sha = SHA256.Create())
                {
                    var id = "hp-" + string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(clientId)).Take(8).Select(b => b.ToString("x2")));
                    File.WriteAllText(Path.Combine(Folder, id + ".json"), profile.ToString());
                    if ((bool?)body["beta"] == true) File.WriteAllText(Path.Combine(Folder, id + ".email.txt"), (string)body["email"] ?? "");
                    return (200, new JObject { ["contribution_id"] = id }.ToString());
                }
            }
            catch (Exception e) when (e is Newtonsoft.Json.JsonException || e is ArgumentException || e is InvalidCastException)
            {
                return (400, "{}");
            }
        }

        public void Dispose() => listener.Close();
    }
}
