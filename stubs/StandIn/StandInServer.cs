// Stand-in for the product's servers, which cannot be had here: the game update CDN and registry, the
// remote launcher config, news, server status, the launcher's update info and installer, and the
// feedback and telemetry gateway. It listens on http://*:<port>/ so that it answers for any host and can
// be used as the HTTP proxy that the product is pointed at; the request path alone picks what it serves.
//   GET, HEAD and POST of a file under the root answer that file (GET honours "Range: bytes=N-").
//   POST /api/feedback/upload and /api/feedback/upload-log keep the multipart field "file" by its SHA-256
//   (400 with {"error": ...} when there is none, or it is empty).
//   POST /api/feedback/submit, /api/telemetry/activity and /api/telemetry/update keep the body.
// What is kept lands under <root>/kept.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace StandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;
    private int _feedbackId;
    private int _keptCount;

    public StandInServer(string root, int port)
    {
        _root = Path.GetFullPath(root);
        Port = port;
        _listener.Prefixes.Add($"http://*:{port}/");
    }

    public int Port { get; }

    public string KeptDirectory => Path.Combine(_root, "kept");

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
            Console.WriteLine($"{request.HttpMethod} {request.Url}");
            if (request.HttpMethod == "POST" && path is "/api/feedback/upload" or "/api/feedback/upload-log")
                await UploadAsync(request, response);
            else if (request.HttpMethod == "POST" && path == "/api/feedback/submit")
            {
                int id = Interlocked.Increment(ref _feedbackId);
                KeepBody(request, $"feedback-{id}");
                await WriteJsonAsync(response, 200, new { feedbackId = id });
            }
            else if (request.HttpMethod == "POST" && path is "/api/telemetry/activity" or "/api/telemetry/update")
                KeepBody(request, $"telemetry-{Path.GetFileName(path)}-{Interlocked.Increment(ref _keptCount)}");
            else
                await ServeFileAsync(request, response, path);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{request.HttpMethod} {request.Url}: {ex.Message}");
            try { response.StatusCode = 500; } catch { }
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    private async Task ServeFileAsync(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        string file = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/')));
        if (!file.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(file))
        {
            response.StatusCode = 404;
            return;
        }

        await using var stream = File.OpenRead(file);
        long start = 0;
        string? range = request.Headers["Range"];
        if (request.HttpMethod == "GET" && range != null && range.StartsWith("bytes=") && range.EndsWith('-')
            && long.TryParse(range["bytes=".Length..^1], out start))
        {
            if (start >= stream.Length)
            {
                response.StatusCode = 416;
                response.AddHeader("Content-Range", $"bytes */{stream.Length}");
                return;
            }
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{stream.Length - 1}/{stream.Length}");
        }

        response.ContentLength64 = stream.Length - start;
        if (request.HttpMethod == "HEAD")
            return;
        stream.Seek(start, SeekOrigin.Begin);
        await stream.CopyToAsync(response.OutputStream);
    }

    private async Task UploadAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var boundary = MediaTypeHeaderValue.TryParse(request.ContentType, out var mediaType) ? HeaderUtilities.RemoveQuotes(mediaType.Boundary).Value : null;
        if (string.IsNullOrEmpty(boundary))
        {
            await WriteJsonAsync(response, 400, new { error = "multipart/form-data expected" });
            return;
        }

        var reader = new MultipartReader(boundary, request.InputStream);
        for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
        {
            var disposition = section.GetContentDispositionHeader();
            if (disposition?.Name.Value != "file" || !disposition.IsFileDisposition())
                continue;

            using var buffer = new MemoryStream();
            await section.Body.CopyToAsync(buffer);
            byte[] bytes = buffer.ToArray();
            if (bytes.Length == 0)
                break;
            string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            string uploads = Path.Combine(KeptDirectory, "uploads");
            Directory.CreateDirectory(uploads);
            await File.WriteAllBytesAsync(Path.Combine(uploads, hash), bytes);
            await WriteJsonAsync(response, 200, new
            {
                hash,
                fileName = disposition.FileName.Value ?? string.Empty,
                fileSize = bytes.LongLength,
                fileType = section.ContentType ?? "application/octet-stream"
            });
            return;
        }

        await WriteJsonAsync(response, 400, new { error = "no file in the request" });
    }

    /// <summary>Keeps the request body as &lt;kept&gt;/&lt;name&gt;.json.</summary>
    private void KeepBody(HttpListenerRequest request, string name)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        Directory.CreateDirectory(KeptDirectory);
        File.WriteAllText(Path.Combine(KeptDirectory, name + ".json"), reader.ReadToEnd());
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, object body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }
}
