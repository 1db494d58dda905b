/*
 * Checks the launcher's shipped texts, images and config files against the code that uses them.
 * Every quoted TEXT_ or UI_ key in the launcher sources must exist in each language file with the
 * right placeholders. The images it loads must be embedded resources, and the logger must write to
 * Logs/app.log. The shipped config and a local fallback must give the expected settings, and the
 * weekly feedback limit is checked starting from a deleted state file.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Feedback;
using SolreLia.Scripts.Log;
using SolreLia.Scripts.Telemetry;
using Xunit;

namespace Tests;

/// <summary>The texts, images and config files that the launcher reads and ships.</summary>
public class LauncherFilesTests
{
    /// <summary>The texts the code formats, with the number of arguments it passes.</summary>
    private static readonly Dictionary<string, int> FormattedTexts = new()
    {
        ["TEXT_LAUNCHER_INSTALL_DIR_CONFLICT"] = 2,
        ["TEXT_MIGRATE_CONFIRM"] = 1,
        ["UI_FEEDBACK_CHAR_LIMIT"] = 1,
        ["UI_FEEDBACK_FILE_NOT_FOUND"] = 1,
        ["UI_FEEDBACK_IMAGE_TOO_LARGE"] = 1,
        ["UI_FEEDBACK_MAX_ATTACHMENTS"] = 1,
        ["UI_FEEDBACK_SUBMIT_FAILED"] = 1,
        ["UI_FEEDBACK_SUBMIT_HTTP_FAILED"] = 2,
        ["UI_FEEDBACK_UNSUPPORTED_FILE"] = 1,
        ["UI_FEEDBACK_UPLOADING_ATTACHMENT"] = 2,
        ["UI_FEEDBACK_UPLOAD_FAILED"] = 2,
        ["UI_FEEDBACK_VIDEO_TOO_LARGE"] = 1,
    };

    /// <summary>
    /// The source tree scanned for text keys and MainWindow.xaml, located from RepositoryRoot.
    /// </summary>
    private static string LauncherSource => Path.Combine(StandInSite.RepositoryRoot, "003_SolreLia", "src");

    [Theory]
    [InlineData("Assets/Data/Text.json")]
    [InlineData("Assets/Data/Text.en.json")]
    public void Every_text_the_code_reads_is_in_the_language_file(string resource)
    {
        // Read from the launcher's compiled WPF resources, so the check covers the file as
        // shipped.
        using var stream = StandInSite.LauncherResource(resource);
        var texts = JsonSerializer.Deserialize<Dictionary<string, string>>(stream!)!;
        // The regex collects every quoted literal shaped like TEXT_… or UI_… in any .cs file; a
        // key assembled at run time from pieces is not found.
        var keys = Directory.EnumerateFiles(LauncherSource, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"((?:TEXT|UI)_[A-Z0-9_]+)\"").Select(m => m.Groups[1].Value))
            .ToHashSet();
        // Guards against a scan that finds nothing, for example from a wrong source path, since
        // the loop would then pass with no keys.
        Assert.True(keys.Count > 100);

        foreach (var key in keys)
        {
            Assert.True(texts.TryGetValue(key, out var text), $"{key} is missing from {resource}");
            // Keys absent from FormattedTexts are expected to take no arguments.
            int arguments = FormattedTexts.GetValueOrDefault(key);
            // For n arguments, {0} through {n−1} must appear and {n} must not. With n = 2, {0} and
            // {1} are required and {2} is refused.
            for (int i = 0; i < arguments; i++)
                Assert.Contains($"{{{i}}}", text);
            Assert.DoesNotContain($"{{{arguments}}}", text);
        }

        // The logo path is itself a text, so it must name a resource that exists.
        Assert.NotNull(StandInSite.LauncherResource(texts["UI_LOGO_IMAGE"]));
    }

    [Fact]
    public void Images_the_launcher_loads_are_resources()
    {
        var shortcuts = new[] { "Official", "QQ", "WeChat", "Weibo", "Bilibili", "DouYin", "XiaoHeiHe", "Steam" };
        // Each shortcut key needs both an icon and a QR code image; the four shared images are
        // added after them.
        foreach (var image in shortcuts.SelectMany(key => new[] { $"T_Launcher_Icon_{key}.png", $"T_Launcher_QrCode_{key}.png" })
            .Concat(new[] { "T_Launcher_Logo.png", "T_Launcher_Carousel_Dot_Active.png", "T_Launcher_Carousel_Dot_Deactive.png", "T_Battle_Logo.ico" }))
            Assert.NotNull(StandInSite.LauncherResource("Assets/Textures/" + image));
    }

    [Fact]
    public void Logger_writes_to_the_app_log_with_the_shipped_config()
    {
        // A new GUID makes the logged line unique to this run.
        string marker = Guid.NewGuid().ToString();
        Logger.Info(marker);

        // FileShare.ReadWrite lets the test open the log while the logger still holds it open for
        // writing.
        using var log = new FileStream(Path.Combine(AppContext.BaseDirectory, "Logs", "app.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Assert.Contains(marker, new StreamReader(log).ReadToEnd());
    }

    [Fact]
    public async Task Shipped_launcher_config_turns_on_feedback_and_telemetry_and_fills_the_social_links()
    {
        await StandInSite.InitializeLauncherConfigAsync();

        var config = ConfigManager.Config!;
        Assert.True(config.EnablePlayerFeedback);
        Assert.True(TelemetryService.IsEnabled);
        // The update URLs come from the remote config.
        Assert.Equal("http://cdn1.example/game/", config.UpdateCdnBaseUrl);
        // Each QR code button's name after Button is the key into SocialLinks.
        var buttons = Regex.Matches(File.ReadAllText(Path.Combine(LauncherSource, "MainWindow.xaml")), "QrCodeButton x:Name=\"Button(\\w+)\"");
        // Eight buttons, matching the eight shortcut keys whose images are checked above.
        Assert.Equal(8, buttons.Count);
        foreach (Match button in buttons)
            Assert.StartsWith("http", config.SocialLinks[button.Groups[1].Value]);
    }

    [Fact]
    public async Task Launcher_keeps_its_local_update_urls_when_no_remote_config_answers()
    {
        // The remote config is moved away so its request finds nothing, and the local config
        // written below must stand.
        string remote = Path.Combine(StandInSite.Root, "PeldaRo_PC", "CN_Official", "0914", "launcher_config_260914.json");
        File.Move(remote, remote + ".away");
        try
        {
            await StandInSite.InitializeLauncherConfigAsync("""{ "UpdateCdnBaseUrl": "http://local.example/game/" }""");
            Assert.Equal("http://local.example/game/", ConfigManager.Config!.UpdateCdnBaseUrl);
        }
        finally
        {
            // The remote file is put back and the shipped config reloaded, so later tests do not
            // see the local URL.
            File.Move(remote + ".away", remote);
            await StandInSite.InitializeLauncherConfigAsync();
        }
    }

    [Fact]
    public void Weekly_limit_allows_fifteen_submissions_and_refuses_the_sixteenth()
    {
        // The same name FeedbackWeeklyLimit uses (on Linux a file with a backslash in its name).
        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\feedback_state.json"));

        // Starting from the deleted state, all MaxPerWeek calls succeed and the next call is
        // refused.
        for (int i = 0; i < FeedbackWeeklyLimit.MaxPerWeek; i++)
            Assert.True(FeedbackWeeklyLimit.TryConsume());

        Assert.False(FeedbackWeeklyLimit.TryConsume());
        Assert.Equal(0, FeedbackWeeklyLimit.GetRemainingThisWeek());
    }
}
