/*
 * HTTP client for the feedback server. Files are posted one at a time as multipart uploads, and
 * each upload returns a hash. A JSON submission then references those hashes and returns a numeric
 * id. Uploads and submits turn non-success responses into InvalidOperationException with a
 * localized message. That message carries the status code and the server's error text when it can
 * be parsed, or the raw body otherwise. Each instance owns one HttpClient with a long default
 * timeout.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolreLia.Scripts.Localization;

namespace SolreLia.Scripts.Feedback;

/// <summary>
/// 与反馈后端的 HTTP 客户端。两步流程:
///   1. <see cref="UploadAttachmentAsync"/> 上传单张图或视频，返回 hash；
///      如果失败会抛 <see cref="InvalidOperationException"/> 携带服务器返回的错误。
///   2. <see cref="SubmitAsync"/> 提交主体并返回编号。
/// </summary>
public class FeedbackService
{
    /// <summary>
    /// Shared by uploads and submits, so its single timeout governs both.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public FeedbackService(string baseUrl, TimeSpan? timeout = null)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("FeedbackServer base URL is empty", nameof(baseUrl));

        // Trailing slashes are trimmed because every endpoint path begins with '/'; a base ending
        // in '/' would otherwise produce a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient
        {
            // 视频上传走独立长超时（5 分钟覆盖大文件）
            Timeout = timeout ?? TimeSpan.FromMinutes(5),
        };
    }

    /// <summary>上传附件文件。返回 hash。</summary>
    public async Task<string> UploadAttachmentAsync(string filePath, CancellationToken ct = default)
    {
        // The MIME type comes from the file extension only; the file content is not inspected.
        return await UploadFileAsync(filePath, "/api/feedback/upload", GuessMime(filePath), ct);
    }

    /// <summary>上传游戏日志 zip。返回 hash。</summary>
    public async Task<string> UploadLogAsync(string zipPath, CancellationToken ct = default)
    {
        return await UploadFileAsync(zipPath, "/api/feedback/upload-log", "application/zip", ct);
    }

    /// <summary>
    /// Streams the file as the 'file' form part under its own file name and reads the whole
    /// response body. It then either throws with the server error or returns the hash. An OpenRead
    /// failure propagates before the try; after that, the stream is closed in finally on success,
    /// failure or cancellation.
    /// </summary>
    private async Task<string> UploadFileAsync(string filePath, string relativeUrl, string mime, CancellationToken ct)
    {
        var fs = File.OpenRead(filePath);
        try
        {
            using var content = new MultipartFormDataContent();
            using var fileContent = new StreamContent(fs);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);
            content.Add(fileContent, "file", Path.GetFileName(filePath));

            using var resp = await _http.PostAsync(_baseUrl + relativeUrl, content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Falls back to the raw body when it is not JSON with an error field.
                var err = TryParseError(body) ?? body;
                throw new InvalidOperationException(
                    string.Format(LocalizationManager.Instance.GetText("UI_FEEDBACK_UPLOAD_FAILED"), (int)resp.StatusCode, err));
            }

            // A success response without a non-empty hash is treated as a failure, so callers
            // never receive an empty hash.
            var obj = JsonSerializer.Deserialize<UploadResponse>(body);
            if (obj?.Hash == null || obj.Hash.Length == 0)
                throw new InvalidOperationException(LocalizationManager.Instance.GetText("UI_FEEDBACK_HASH_ERROR"));
            return obj.Hash;
        }
        finally
        {
            await fs.DisposeAsync();
        }
    }

    /// <summary>提交反馈主体。attachmentHashes / logHashes 是已经走过 Upload* 拿到的列表。</summary>
    public async Task<long> SubmitAsync(
        FeedbackCategory category,
        string description,
        string playerId,
        string clientVersion,
        string platform,
        IReadOnlyList<string> attachmentHashes,
        IReadOnlyList<string>? logHashes = null,
        CancellationToken ct = default)
    {
        // An anonymous object serialized with the PostAsJsonAsync defaults, which use camelCase
        // names, so the member names go out as written. A null logHashes is sent as an empty
        // array.
        var body = new
        {
            category = (int)category,
            description,
            playerId,
            clientVersion,
            platform,
            language = "",   // 预留
            attachmentHashes,
            logHashes = logHashes ?? Array.Empty<string>(),
        };

        using var resp = await _http.PostAsJsonAsync(_baseUrl + "/api/feedback/submit", body, ct);
        var respBody = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            var err = TryParseError(respBody) ?? respBody;
            throw new InvalidOperationException(
                string.Format(LocalizationManager.Instance.GetText("UI_FEEDBACK_SUBMIT_HTTP_FAILED"), (int)resp.StatusCode, err));
        }

        // Parse throws JsonException when a success body is not JSON, and that exception
        // propagates to the caller.
        using var doc = JsonDocument.Parse(respBody);
        if (doc.RootElement.TryGetProperty("feedbackId", out var idEl) && idEl.TryGetInt64(out var id))
            return id;

        // A missing or non-integer feedbackId yields 0 instead of an exception, so 0 signals a
        // submission without a usable id.
        Log.Logger.Warn("Submit response missing feedbackId, body=" + respBody);
        return 0;
    }

    private static string? TryParseError(string body)
    {
        try
        {
            // Matching is case-sensitive with these default options, so only an exact "error" key
            // is read; any parse failure returns null.
            return JsonSerializer.Deserialize<ErrorResponse>(body)?.Error;
        }
        catch
        {
            return null;
        }
    }

    private static string GuessMime(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // The extension is lowercased first, so .PNG matches; anything else, including a file with
        // no extension, is sent as application/octet-stream.
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".mp4" => "video/mp4",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Only Hash is read by this class; the other fields are filled when present.
    /// </summary>
    private sealed class UploadResponse
    {
        [JsonPropertyName("hash")] public string Hash { get; set; } = default!;
        [JsonPropertyName("fileName")] public string FileName { get; set; } = default!;
        [JsonPropertyName("fileSize")] public long FileSize { get; set; }
        [JsonPropertyName("fileType")] public string FileType { get; set; } = default!;
    }

    private sealed class ErrorResponse
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
