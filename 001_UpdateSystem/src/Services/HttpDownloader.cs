using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace UpdateSystem.Services;

/// <summary>
/// 从 CDN 读取 JSON 资源与下载内容资源。资源名相对于 baseUrl；完整 URL 原样使用。
/// 下载写入临时文件，已有的部分用 Range 请求续传，并通过 DownloadContext 配速与记账。
/// </summary>
public sealed class HttpDownloader
{
    private const int BufferSize = 16 * 1024;

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpDownloader(HttpClient http, string? baseUrl)
    {
        _http = http;
        _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
    }

    private string ResolveUrl(string resource)
    {
        return Uri.TryCreate(resource, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? resource
            : $"{_baseUrl}/{resource.TrimStart('/')}";
    }

    /// <summary>读取并解析 JSON 资源；内容解析为 null 时抛出 "Failed to parse"。</summary>
    public Task<T> GetJsonAsync<T>(string resource, CancellationToken cancellationToken = default) where T : class
    {
        return HttpRetryPolicy.ExecuteAsync(async () =>
        {
            using var response = await _http.GetAsync(ResolveUrl(resource), cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<T>(json)
                   ?? throw new InvalidOperationException($"Failed to parse {resource}");
        }, cancellationToken);
    }

    /// <summary>
    /// 把资源下载到 partPath。partPath 已有内容时以 Range 续传，服务器返回 206 后把这些字节计入进度；
    /// 瞬时故障后重试同样从已写入的位置续传。HTTP 错误以带状态码的 HttpRequestException 抛出。
    /// </summary>
    public Task DownloadToFileAsync(string resource, string partPath, DownloadContext context, CancellationToken cancellationToken = default)
    {
        return HttpRetryPolicy.ExecuteAsync(async () =>
        {
            await DownloadOnceAsync(resource, partPath, context, cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    private async Task DownloadOnceAsync(string resource, string partPath, DownloadContext context, CancellationToken cancellationToken)
    {
        long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, ResolveUrl(resource));
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

        // Nothing is left past the end of the part file; the caller's hash check decides if it is whole.
        if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            context.CreditExistingBytes(existing);
            return;
        }

        response.EnsureSuccessStatusCode();

        // A server that ignores the range sends the whole body, which then replaces the part file.
        bool resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (resumed)
            context.CreditExistingBytes(existing);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(partPath))!);
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var target = new FileStream(partPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[BufferSize];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // Flushed so that a pause or a failure leaves every counted byte in the part file.
            await target.FlushAsync(cancellationToken).ConfigureAwait(false);
            await context.OnBytesAsync(read, cancellationToken).ConfigureAwait(false);
        }
    }
}
