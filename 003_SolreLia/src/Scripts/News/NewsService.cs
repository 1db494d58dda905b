/*
 * Fetches the news feed by POSTing an empty JSON object to the configured URL and deserializing
 * the reply into NewsResponse, whose lists of NewsItem follow the server's JSON field names.
 * FetchNewsModelAsync makes the request, and FetchNewsAsync calls it and turns the model back into
 * indented JSON text. Both return null instead of throwing on cancellation, timeout, a non-success
 * status or unreadable JSON, so callers handle every failure with one null check. All requests
 * share a single static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SolreLia.Scripts.Config;

namespace SolreLia.Scripts.News
{
    // ---- API response models ----

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Property names are JSON-driven; explicit [JsonPropertyName] attributes are present")]
    internal class NewsResponse
    {
        /// <summary>
        /// Deserialized but not checked here; any 2xx body is returned whatever this value is.
        /// </summary>
        [JsonPropertyName("code")] public int Code { get; set; }
        /// <summary>
        /// Each list starts empty, so a reply that lacks the field leaves an empty list rather than
        /// null.
        /// </summary>
        [JsonPropertyName("data")] public List<NewsItem> Data { get; set; } = [];
        [JsonPropertyName("latest")] public List<NewsItem> Latest { get; set; } = [];
        [JsonPropertyName("announcement")] public List<NewsItem> Announcement { get; set; } = [];
        [JsonPropertyName("news")] public List<NewsItem> News { get; set; } = [];
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Property names are JSON-driven; explicit [JsonPropertyName] attributes are present")]
    internal class NewsItem
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("pid")] public int Pid { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
        [JsonPropertyName("content")] public string Content { get; set; } = string.Empty;
        [JsonPropertyName("detail")] public string Detail { get; set; } = string.Empty;
        [JsonPropertyName("photo")] public string Photo { get; set; } = string.Empty;
        [JsonPropertyName("browse_num")] public int BrowseNum { get; set; }
        [JsonPropertyName("seotittle")] public string SeoTitle { get; set; } = string.Empty;
        [JsonPropertyName("seokey")] public string SeoKey { get; set; } = string.Empty;
        [JsonPropertyName("seodes")] public string SeoDes { get; set; } = string.Empty;
        [JsonPropertyName("listorder")] public int ListOrder { get; set; }
        [JsonPropertyName("show_time")] public string ShowTime { get; set; } = string.Empty;
        [JsonPropertyName("language")] public int Language { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    }

    // ---- Service ----

    internal static class NewsService
    {
        private const string DefaultNewsUrl =
            "http://news.example/api/NEWS_API_KEY";

        /// <summary>
        /// Read on every request, so a changed config takes effect on the next fetch; the default
        /// applies only when Config or its NewsUrl is null, not when it is empty.
        /// </summary>
        private static string NewsUrl => ConfigManager.Config?.NewsUrl ?? DefaultNewsUrl;

        /// <summary>
        /// The 15-second timeout applies to each request; when it expires the call throws a
        /// TaskCanceledException, which the OperationCanceledException catch turns into null.
        /// </summary>
        private static readonly HttpClient SHttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

        public static async Task<string?> FetchNewsAsync(CancellationToken cancellationToken = default)
        {
            var model = await FetchNewsModelAsync(cancellationToken).ConfigureAwait(false);
            if (model == null) return null;
            try
            {
                // Property names come from the JsonPropertyName attributes, so the text uses the
                // server's field names.
                return JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                return null;
            }
        }

        public static async Task<NewsResponse?> FetchNewsModelAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                using var content = new StringContent("{}", Encoding.UTF8, "application/json");
                using var resp = await SHttpClient.PostAsync(NewsUrl, content, cancellationToken).ConfigureAwait(false);
                // A non-2xx status throws HttpRequestException, which the general catch turns into
                // null.
                resp.EnsureSuccessStatusCode();
                var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // Deserialize can itself return null when the body is the JSON literal null.
                return JsonSerializer.Deserialize<NewsResponse>(body, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
