/*
 * Reads the upload address from the app settings, and treats uploading as enabled only when that
 * address is an absolute http or https address.
 */
using System;
using System.Configuration;

namespace HotasProfiler
{
    // Settings from the program's configuration file.
    internal static class Config
    {
        public static string UploadUrl { get; set; } = ConfigurationManager.AppSettings["UploadUrl"];

        public static bool UploadEnabled =>
            Uri.TryCreate(UploadUrl, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
    }
}
