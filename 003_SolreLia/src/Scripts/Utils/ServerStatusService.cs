/*
 * Fetches a JSON server status over HTTP and maps it to ServerStatus, returning null when the
 * request or the parsing fails.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SolreLia.Scripts.Utils
{
    public class ServerStatus
    {
        public bool Open { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }

    public static class ServerStatusService
    {
        /// <summary>
        /// A single shared client is reused for every request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        public static async Task<ServerStatus> FetchStatusAsync(string url)
        {
            try
            {
                var resp = await _http.GetAsync(url).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();

                var content = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // Names match regardless of case, so "open" binds to Open, and absent fields keep
                // their defaults of false and empty strings. A body of literal null also yields
                // null.
                return JsonSerializer.Deserialize<ServerStatus>(content, options);
            }
            catch
            {
                // Non-success status codes, network errors and invalid JSON all end here.
                return null;
            }
        }
    }
}
