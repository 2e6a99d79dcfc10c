using System;
using System.Text.RegularExpressions;

namespace Ponte
{
    public static class ConnectionAddress
    {
        public static string FromServeStatus(string output)
        {
            string https = null;
            var lines = (output ?? "").Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                var trimmed = lines[index].Trim();
                if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // Each new https line discards the previous candidate, so a proxy line only
                    // pairs with the nearest https line above it.
                    https = null;
                    var match = Regex.Match(trimmed, @"^https://[a-zA-Z0-9.-]+\.ts\.net(?::[0-9]+)?/?(?=\s|$)", RegexOptions.IgnoreCase);
                    Uri uri;
                    if (match.Success && Uri.TryCreate(match.Value, UriKind.Absolute, out uri) && uri.Host.EndsWith(".ts.net", StringComparison.OrdinalIgnoreCase))
                        https = uri.GetLeftPart(UriPartial.Authority);
                }
                if (https != null && Regex.IsMatch(trimmed, @"(?:^|\s)proxy\s+http://127\.0\.0\.1:47831/?\s*$"))
                    return https;
            }
            return null;
        }
    }
}
