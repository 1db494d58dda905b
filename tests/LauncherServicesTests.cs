/*
 * Exercises the launcher's network services against the server StandInSite starts, then reads back
 * what that server kept in KeptDirectory to check the requests. News and server status are
 * fetched, and their failure cases return null instead of throwing. Feedback uploads a picture and
 * a zipped log bundle, then submits a report that names both by hash. Telemetry runs in the
 * background, so its test polls the kept folder for new files.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using SolreLia.Scripts;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Feedback;
using SolreLia.Scripts.Localization;
using SolreLia.Scripts.News;
using SolreLia.Scripts.Telemetry;
using SolreLia.Scripts.Utils;
using Xunit;

namespace Tests;

/// <summary>The launcher's news, server status, feedback and telemetry against the stand-in server.</summary>
public class LauncherServicesTests
{
    /// <summary>
    /// The folder where the server writes uploads and posted bodies; tests read their results from
    /// here.
    /// </summary>
    private static string Kept => StandInSite.Server.KeptDirectory;

    /// <summary>
    /// Lower-case hex SHA-256 of a file's bytes, to compare with the hash an upload returns.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    [Fact]
    public async Task News_comes_in_three_lists_and_a_server_error_gives_null()
    {
        await StandInSite.InitializeLauncherConfigAsync();

        var news = await NewsService.FetchNewsModelAsync();

        Assert.NotNull(news);
        Assert.NotEmpty(news.Latest);
        Assert.NotEmpty(news.Announcement);
        Assert.NotEmpty(news.News);
        // At least one latest item must carry a photo path relative to the site root.
        Assert.Contains(news.Latest, item => item.Photo.StartsWith('/'));

        // A URL the server does not serve gives null rather than an exception.
        ConfigManager.Config!.NewsUrl = "http://news.example/api/missing";
        Assert.Null(await NewsService.FetchNewsModelAsync());
    }

    [Fact]
    public async Task Server_status_reads_open_and_message_and_a_missing_status_gives_null()
    {
        await StandInSite.InitializeLauncherConfigAsync();

        var status = await ServerStatusService.FetchStatusAsync(ConfigManager.Config!.ServerStateUrl);

        Assert.True(status.Open);
        Assert.Equal("Stand-in server is open", status.Message);
        // A status URL the server does not serve also gives null.
        Assert.Null(await ServerStatusService.FetchStatusAsync("http://status.example/missing.json"));
    }

    [Fact]
    public async Task Feedback_uploads_an_attachment_and_the_log_bundle_then_submits()
    {
        await StandInSite.InitializeLauncherConfigAsync();
        // The feedback server URL comes from the loaded config; the ! assumes it is set.
        var service = new FeedbackService(ConfigManager.Config!.FeedbackServerUrl!);
        string picture = Path.Combine(StandInSite.DataDirectory, "uploads", "news_1.png");

        // The upload returns a hash, which is checked below against the file's own SHA-256.
        string attachment = await service.UploadAttachmentAsync(picture);
        // The log bundle is zipped to a temporary file, uploaded and then deleted; the server's
        // kept copy is what gets inspected.
        string zip = FeedbackLogPackager.TryCreateLogBundle()!;
        string log = await service.UploadLogAsync(zip);
        FeedbackLogPackager.SafeDelete(zip);
        // Submit refers to the uploads only by their hashes and returns the id the server keeps
        // the report under.
        long id = await service.SubmitAsync(
            category: FeedbackCategory.Crash,
            description: "The game closes on the map screen",
            playerId: MachineId.Get(),
            clientVersion: LauncherUpdateChecker.GetCurrentVersion().ToString(),
            platform: "Windows",
            attachmentHashes: [attachment],
            logHashes: [log]);

        Assert.Equal(Sha256(picture), attachment);
        // The server keeps each upload with its hash as the file name.
        using (var bundle = ZipFile.OpenRead(Path.Combine(Kept, "uploads", log)))
            Assert.Contains(bundle.Entries, e => e.FullName == "launcher/Logs/app.log");
        // The submitted body is kept as feedback-<id>.json, and each field is compared with what
        // was passed in.
        var kept = JsonDocument.Parse(File.ReadAllText(Path.Combine(Kept, $"feedback-{id}.json"))).RootElement;
        Assert.Equal((int)FeedbackCategory.Crash, kept.GetProperty("category").GetInt32());
        Assert.Equal("The game closes on the map screen", kept.GetProperty("description").GetString());
        Assert.Equal(MachineId.Get(), kept.GetProperty("playerId").GetString());
        Assert.Equal(LauncherUpdateChecker.GetCurrentVersion().ToString(), kept.GetProperty("clientVersion").GetString());
        Assert.Equal("Windows", kept.GetProperty("platform").GetString());
        Assert.Equal(attachment, kept.GetProperty("attachmentHashes")[0].GetString());
        Assert.Equal(log, kept.GetProperty("logHashes")[0].GetString());
    }

    [Fact]
    public async Task Rejected_upload_throws_with_the_servers_error()
    {
        await StandInSite.InitializeLauncherConfigAsync();
        // Loads the English texts so the error message compared below is the English one.
        UseLauncherTexts("assets/data/text.en.json");
        string empty = Path.Combine(StandInSite.NewTempDirectory(), "empty.png");
        // An empty file is what the server refuses with HTTP 400.
        File.WriteAllBytes(empty, []);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new FeedbackService(ConfigManager.Config!.FeedbackServerUrl!).UploadAttachmentAsync(empty));

        // The message combines the formatted text with the HTTP status and the server's error
        // body.
        Assert.Equal("Upload failed (HTTP 400): no file in the request", error.Message);
    }

    [Fact]
    public async Task Telemetry_posts_the_activity_and_a_failed_update_with_its_log_hash()
    {
        await StandInSite.InitializeLauncherConfigAsync();
        // Files present beforehand are excluded, so only files these calls add can match.
        var before = KeptFiles();

        // Nothing is returned to wait on; the result only shows up as a kept file.
        TelemetryService.ReportActivityInBackground();
        var activity = await WaitForKeptAsync("telemetry-activity", before);
        TelemetryService.ReportUpdateInBackground(new UpdateTelemetrySnapshot
        {
            FromVersion = "1.0.0",
            ToVersion = "1.1.0",
            Success = false,
            DownloadedBytes = 1024,
            Error = "Hash mismatch for PeldaRo.exe"
        });
        var update = await WaitForKeptAsync("telemetry-update", before);

        Assert.Equal(MachineId.Get(), activity.GetProperty("machineId").GetString());
        Assert.Equal("Windows", activity.GetProperty("os").GetString());
        Assert.False(update.GetProperty("success").GetBoolean());
        Assert.Equal("1.1.0", update.GetProperty("toVersion").GetString());
        Assert.Equal("Hash mismatch for PeldaRo.exe", update.GetProperty("error").GetString());
        // The update report names the hash of a log uploaded with it, and that log must exist
        // among the kept uploads.
        Assert.True(File.Exists(Path.Combine(Kept, "uploads", update.GetProperty("logHash").GetString()!)));
    }

    /// <summary>
    /// LocalizationManager reads its texts through WPF, which does not run here; this hands it the
    /// shipped file as LoadLanguage would.
    /// </summary>
    private static void UseLauncherTexts(string resource)
    {
        using var stream = StandInSite.LauncherResource(resource)!;
        // Sets the singleton's private _strings field by reflection; if the field name changes,
        // GetField returns null and the ! throws.
        typeof(LocalizationManager).GetField("_strings", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(LocalizationManager.Instance, JsonSerializer.Deserialize<Dictionary<string, string>>(stream));
    }

    /// <summary>
    /// Returns an empty set when the server has not yet created its folder.
    /// </summary>
    private static HashSet<string> KeptFiles() =>
        Directory.Exists(Kept) ? Directory.GetFiles(Kept).ToHashSet() : [];

    /// <summary>
    /// Polls every 50 ms, for up to 30 seconds, for a new kept file whose name starts with name.
    /// </summary>
    private static async Task<JsonElement> WaitForKeptAsync(string name, HashSet<string> before)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(30))
        {
            var file = KeptFiles().FirstOrDefault(f => !before.Contains(f) && Path.GetFileName(f).StartsWith(name));
            // A file can appear before its body is complete, so a failed parse is retried on the
            // next round.
            if (file != null)
            {
                try
                {
                    return JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                }
                catch (JsonException)
                {
                    // Still being written.
                }
            }
            await Task.Delay(50);
        }
        throw new TimeoutException($"nothing kept as {name}");
    }
}
