/*
 * Fetches a URL as a string while bypassing caches: a tick-based _t query parameter makes each URL
 * unique, and no-cache headers are added. The request and status are logged, a non-success status
 * throws HttpRequestException, and request and response are disposed on every path.
 */
using System.Net.Http;
using Updater.Scripts.Log;

namespace Updater.Scripts.Net;

/// <summary>
/// HTTP客户端扩展方法，提供更好的缓存控制和请求日志。
/// </summary>
internal static class HttpClientExtensions
{
    public static async Task<string> GetStringNoCacheAsync(this HttpClient client, string url, CancellationToken cancellationToken = default)
    {
        // Uses & when a query already exists; for example, v.json?a=1 becomes
        // v.json?a=1&_t=<ticks>.
        var timestampedUrl = url + (url.Contains('?') ? "&" : "?") + $"_t={DateTime.Now.Ticks}";
        var request = new HttpRequestMessage(HttpMethod.Get, timestampedUrl);
        try
        {
            request.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            request.Headers.Add("Pragma", "no-cache");

            Logger.Info($"HTTP 请求: GET {timestampedUrl}");
            var response = await client.SendAsync(request, cancellationToken);
            try
            {
                Logger.Info($"HTTP 响应: {(int)response.StatusCode} {response.StatusCode}, URL={response.RequestMessage?.RequestUri}");
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            finally
            {
                response.Dispose();
            }
        }
        finally
        {
            request.Dispose();
        }
    }
}
