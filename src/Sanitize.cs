using System.Text.RegularExpressions;

namespace HotasProfiler
{
    internal static class Sanitize
    {
        // Control characters removed, white space runs made one space, trimmed, at most max characters.
        public static string Text(string text, int max)
        {
            if (text == null) return "";
            var s = Regex.Replace(Regex.Replace(text, @"[\p{Cc}-[\s]]", ""), @"\s+", " ").Trim();
            return s.Length > max ? s.Substring(0, max).TrimEnd() : s;
        }
    }
}
