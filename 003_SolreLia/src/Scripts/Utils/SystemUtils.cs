/*
 * Opens absolute http or https URLs with the system's default handler, and logs and ignores
 * anything else, including failures to start it.
 */
using System;
using System.Diagnostics;
using SolreLia.Scripts.Log;

namespace SolreLia.Scripts.Utils
{
    public static class SystemUtils
    {
        public static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // Relative or malformed strings are rejected before the scheme check.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    Logger.Error($"OpenUrl: invalid URL '{url}'");
                    return;
                }
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    Logger.Error($"OpenUrl: unsupported URL scheme '{uri.Scheme}' for '{url}'");
                    return;
                }
                // Shell execution lets the operating system pick the handler, such as the default
                // browser, for the normalized absolute URI.
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                // Start failures are logged and not rethrown, so callers never see an exception.
                Logger.Error($"OpenUrl failed for '{url}'", ex);
            }
        }
    }
}
