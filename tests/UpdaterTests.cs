/*
 * Tests the updater. It reads update_info.json, downloads the installer with ResumableDownloader
 * and checks its size and MD5, resumes a partial file by fetching only the missing bytes, and
 * picks its language from the user settings file.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Updater;
using Updater.Scripts;
using Updater.Scripts.Localization;
using Updater.Scripts.Net;
using Xunit;

namespace Tests;

/// <summary>The updater's update info, installer download and language, as its MainWindow uses them.</summary>
public class UpdaterTests
{
    /// <summary>
    /// ResumableDownloader reports its result through DownloadCompleted. Failure starts non-null,
    /// so a download that never raises the event also fails the assertion.
    /// </summary>
    private static async Task DownloadAsync(string url, string path)
    {
        using var downloader = new ResumableDownloader();
        string? failure = "not completed";
        downloader.DownloadCompleted += (success, message) => failure = success ? null : message;
        await downloader.StartDownloadAsync(url, path);
        Assert.Null(failure);
    }

    [Fact]
    public async Task Updater_reads_the_update_info_then_downloads_and_resumes_the_installer()
    {
        using var http = new HttpClient();
        var info = JsonSerializer.Deserialize<UpdateInfo>(await http.GetStringNoCacheAsync("http://launcher.example/launcher/update_info.json"))!;
        Assert.Equal("1.0.0", info.Version);
        // Saved in a fresh folder under the file name taken from the download URL.
        string path = Path.Combine(StandInSite.NewTempDirectory(), Path.GetFileName(new Uri(info.DownloadUrl).LocalPath));

        await DownloadAsync(info.DownloadUrl, path);
        var installer = File.ReadAllBytes(path);
        Assert.Equal(info.FileSize, installer.Length);
        // The comparison ignores case because ToHexString produces upper case.
        Assert.Equal(info.Md5, Convert.ToHexString(MD5.HashData(installer)), ignoreCase: true);

        // A partial file is completed to the same bytes.
        File.WriteAllBytes(path, installer[..1000]);
        await DownloadAsync(info.DownloadUrl, path);
        Assert.Equal(installer, File.ReadAllBytes(path));

        // Only the rest is requested: bytes already on disk are kept as they are.
        var marked = installer[..1000];
        // Alters the first byte so that any rewrite of the kept prefix would show in the result.
        marked[0] ^= 0xFF;
        File.WriteAllBytes(path, marked);
        await DownloadAsync(info.DownloadUrl, path);
        Assert.Equal([.. marked, .. installer[1000..]], File.ReadAllBytes(path));
    }

    [Fact]
    public void Updater_takes_the_language_from_the_user_settings_when_no_lang_is_given()
    {
        string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "user_settings.json");
        try
        {
            // With fr in the settings, the language resolves to zh-CN.
            File.WriteAllText(settings, """{ "Language": "fr" }""");
            UpdaterStrings.InitFromArgs();
            Assert.Equal("zh-CN", UpdaterStrings.CurrentLang);

            // With en, the language is taken as given and its strings are served.
            File.WriteAllText(settings, """{ "Language": "en" }""");
            UpdaterStrings.InitFromArgs();
            Assert.Equal("en", UpdaterStrings.CurrentLang);
            Assert.Equal("Launcher Update", UpdaterStrings.Get("TITLE"));
        }
        finally
        {
            // The settings file is removed afterwards so later runs do not pick up this language.
            File.Delete(settings);
        }
    }
}
