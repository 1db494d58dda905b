/*
 * Drives the shared GameUpdateService end to end against the versions and store that StandInSite
 * publishes. Each test first calls PrepareGameAsync to reload the config and point the service at
 * a fresh game folder. It then runs check, apply, validate or repair, and compares the folder with
 * the published version file by file and byte by byte through AssertInstalled. Service is a single
 * instance, so its download limit, pause state and CurrentPlan carry from one test to the next.
 * Progress reports are collected by Recorder and read back as snapshots.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Update;
using UpdateSystem.Models;
using UpdateSystem.Services;
using Xunit;

namespace Tests;

/// <summary>The game client update as MainWindow and SettingsWindow drive GameUpdateService.</summary>
public class GameUpdateTests
{
    /// <summary>
    /// Every test uses this one instance, so any setting one test leaves on it is seen by the next
    /// unless PrepareGameAsync resets it.
    /// </summary>
    private static GameUpdateService Service => GameUpdateService.Instance;

    /// <summary>
    /// Published files of a version sit under data/versions/&lt;version&gt; in the test output;
    /// AssertInstalled compares the game folder against this tree.
    /// </summary>
    private static string VersionDirectory(string version) => Path.Combine(StandInSite.DataDirectory, "versions", version);

    /// <summary>Loads the config, points the game folder at a new folder holding the given version, and lifts any limit.</summary>
    private static async Task<string> PrepareGameAsync(string? installedVersion)
    {
        // The config is loaded first because the next lines write into ConfigManager.UserSettings,
        // which the ! assumes has already been set.
        await StandInSite.InitializeLauncherConfigAsync();
        // A new folder on every call means no file from an earlier test can make an install look
        // complete.
        string gameDir = StandInSite.NewTempDirectory();
        ConfigManager.UserSettings!.GameInstallDirectory = gameDir;
        // The speed test sets the limit to 1; without this reset, every later test would download
        // at that rate.
        Service.DownloadLimitKbPerSec = 0;
        // Clears any pause left from an earlier test, since a paused service holds the next
        // ApplyUpdateAsync.
        Service.Resume();
        // Null leaves the folder empty for the full-install cases; otherwise the version is copied
        // in together with its version.json, so the service reads it as installed.
        if (installedVersion != null)
            StandInSite.CopyVersion(installedVersion, gameDir);
        return gameDir;
    }

    /// <summary>
    /// Passes only when the folder holds exactly the published files of the version with the same
    /// bytes, and the service reads that version back.
    /// </summary>
    private static void AssertInstalled(string version, string gameDir)
    {
        // Both lists hold relative paths and are sorted, so the order in which files are
        // enumerated does not affect the equality check.
        var expected = Directory.EnumerateFiles(VersionDirectory(version), "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(VersionDirectory(version), f)).Order().ToList();
        // version.json is dropped from the installed list only, because the published tree is
        // compared without it.
        var actual = Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(gameDir, f)).Where(f => f != "version.json").Order().ToList();
        Assert.Equal(expected, actual);
        // Matching names alone would let damaged content pass, so each file's bytes are compared
        // as well.
        foreach (var file in expected)
            Assert.Equal(File.ReadAllBytes(Path.Combine(VersionDirectory(version), file)), File.ReadAllBytes(Path.Combine(gameDir, file)));
        // Confirms that the update also recorded the new version, not just the files.
        Assert.Equal(version, Service.GetInstalledVersion());
    }

    [Fact]
    public async Task Check_is_up_to_date_only_on_the_latest_version()
    {
        // CheckForUpdatesAsync returns true only when the game is already current: with 1.0.0
        // installed it returns false, and the plan targets 1.1.0.
        await PrepareGameAsync("1.0.0");
        Assert.False(await Service.CheckForUpdatesAsync());
        Assert.Equal("1.1.0", Service.CurrentPlan!.ToVersion);

        // Checked again on a fresh folder holding 1.1.0: the result is true and the plan has no
        // steps.
        await PrepareGameAsync("1.1.0");
        Assert.True(await Service.CheckForUpdatesAsync());
        Assert.Empty(Service.CurrentPlan!.Steps);
    }

    [Fact]
    public async Task Full_install_fills_an_empty_folder_and_reports_to_completion()
    {
        // With nothing installed, the only possible plan is a full install.
        string gameDir = await PrepareGameAsync(null);
        Assert.False(await Service.CheckForUpdatesAsync());
        Assert.Equal("full", Service.CurrentPlan!.Strategy);

        var progress = new Recorder();
        await Service.ApplyUpdateAsync(progress);

        // The last report must be Completed at 100 percent with the downloaded count equal to the
        // total, so the byte counting adds up.
        AssertInstalled("1.1.0", gameDir);
        Assert.Contains(progress.Reports, p => p.Phase == UpdatePhase.Downloading);
        var last = progress.Reports.Last();
        Assert.Equal(UpdatePhase.Completed, last.Phase);
        Assert.Equal(100, last.Percentage);
        Assert.Equal(last.TotalBytes, last.DownloadedBytes);
    }

    [Fact]
    public async Task Patch_chain_brings_the_previous_version_to_the_new_one()
    {
        // From 1.0.0 a patch path exists, and it must be chosen because its chain is smaller than
        // the full download.
        string gameDir = await PrepareGameAsync("1.0.0");
        Assert.False(await Service.CheckForUpdatesAsync());
        var plan = Service.CurrentPlan!;
        Assert.Equal("patch", plan.Strategy);
        Assert.True(plan.PatchChainSize < plan.FullDownloadSize);

        // The patch holds a whole, a chunked and a BinaryDiff modification, an addition and a deletion.
        var patch = JsonSerializer.Deserialize<PatchPackageManifest>(
            File.ReadAllText(Path.Combine(StandInSite.Store, plan.Steps.Single().ManifestResource!)))!;
        // Order() sorts by the enum's underlying values, so the expected array must list the three
        // strategies in that order.
        Assert.Equal(
            new[] { FilePatchStrategy.WholeFile, FilePatchStrategy.BinaryDiff, FilePatchStrategy.Chunked },
            patch.Operations.Where(o => o.Type == FileOperationType.Modify).Select(o => o.Target!.Strategy).Distinct().Order());
        // The manifest must record exactly one addition and one deletion.
        Assert.Equal((1, 1), (patch.AddCount, patch.DeleteCount));

        await Service.ApplyUpdateAsync(new Recorder());

        AssertInstalled("1.1.0", gameDir);
    }

    [Fact]
    public async Task Speed_limit_slows_the_download_and_pause_holds_it_until_resume()
    {
        // A full install from an empty folder gives the largest download, which leaves time for
        // the limit to show.
        string gameDir = await PrepareGameAsync(null);
        await Service.CheckForUpdatesAsync();
        // The limit is set after the check and before the apply: 1 KB per second.
        Service.DownloadLimitKbPerSec = 1;

        var progress = new Recorder();
        var watch = Stopwatch.StartNew();
        // Not awaited yet, so the update keeps running while the test pauses and resumes it.
        var update = Service.ApplyUpdateAsync(progress);
        // Waits until bytes have actually moved, so the pause lands during downloading and not
        // before it starts.
        await progress.WaitForAsync(p => p.Phase == UpdatePhase.Downloading && p.DownloadedBytes > 0);

        Service.Pause();
        // This stopwatch times the pause so that span can be subtracted from the total time below.
        var paused = Stopwatch.StartNew();
        await Task.Delay(600);
        // The count is read after a first wait, so any transfer already in flight when the pause
        // began has settled.
        long heldAt = progress.Reports.Last().DownloadedBytes;
        // A further second with no gain shows the download is held rather than just slow, since at
        // 1 KB/s the count would otherwise rise.
        await Task.Delay(1000);
        var last = progress.Reports.Last();
        Assert.True(last.IsPaused);
        Assert.Equal(UpdatePhase.Paused, last.Phase);
        Assert.Equal(heldAt, last.DownloadedBytes);
        Assert.False(update.IsCompleted);

        Service.Resume();
        // The stopwatch stops only after Resume, so it covers the whole held span.
        paused.Stop();
        await update;

        AssertInstalled("1.1.0", gameDir);
        // About 5 KB at 1 KB/s: at most one second's quota at the start and one after the pause go at once.
        long total = progress.Reports.Last().TotalBytes;
        // Total time minus paused time is the time spent downloading. For a total of 5120 bytes,
        // (5120 − 2048) / 1024 × 0.9 gives a lower bound of 2.7 seconds, and 60 seconds is the
        // upper limit.
        Assert.InRange((watch.Elapsed - paused.Elapsed).TotalSeconds, (total - 2048) / 1024d * 0.9, 60);
    }

    [Fact]
    public async Task Validation_finds_a_damaged_file_and_repair_mends_it()
    {
        // A fresh copy of the latest version has to validate before any damage is done.
        string gameDir = await PrepareGameAsync("1.1.0");
        Assert.True(await Service.ValidateInstallAsync());

        string ini = Path.Combine(gameDir, "PeldaRo", "Config", "DefaultGame.ini");
        var bytes = File.ReadAllBytes(ini);
        // Changes one byte in place and keeps the file size, so only a content check can notice.
        bytes[40] ^= 0x20;
        File.WriteAllBytes(ini, bytes);
        // A second kind of damage: a file that is missing outright.
        File.Delete(Path.Combine(gameDir, "PeldaRo", "Content", "Maps", "NewMap.txt"));
        Assert.False(await Service.ValidateInstallAsync());

        // Repair must report success, after which both validation and the byte-for-byte comparison
        // pass.
        Assert.True(await Service.RepairAsync());
        Assert.True(await Service.ValidateInstallAsync());
        AssertInstalled("1.1.0", gameDir);
    }

    [Fact]
    public async Task Damaged_or_missing_store_content_fails_as_a_content_error()
    {
        // The store files to damage are found by the same content addresses the service fetches:
        // the exe's whole-file object, the ini's first chunk, and the binary diff of the 1.0.0 to
        // 1.1.0 patch.
        var manifest = JsonSerializer.Deserialize<FileManifest>(File.ReadAllText(Path.Combine(StandInSite.Store, "manifests", "1.1.0.json")))!;
        string exeObject = ContentAddress.ToLocalPath(StandInSite.Store, ContentAddress.FileResource(manifest.Files.Single(f => f.Path == "PeldaRo.exe").Hash));
        string iniChunk = ContentAddress.ToLocalPath(StandInSite.Store, ContentAddress.ChunkResource(manifest.Files.Single(f => f.Path.EndsWith("DefaultGame.ini")).Chunks[0].Hash));
        var patch = JsonSerializer.Deserialize<PatchPackageManifest>(File.ReadAllText(Path.Combine(StandInSite.Store, "patches", "1.0.0_1.1.0.json")))!;
        var pak = patch.Operations.Single(o => o.Target?.Strategy == FilePatchStrategy.BinaryDiff);
        // A diff is addressed by both its source hash and its target hash.
        string diff = ContentAddress.ToLocalPath(StandInSite.Store, ContentAddress.DiffResource(pak.SourceHash!, pak.Target!.Hash));

        // Installed null leads to a full install, which fetches the exe and the ini chunk; 1.0.0
        // leads to the patch, which fetches the diff.
        var cases = new (string StoreFile, string? Installed, string Message)[]
        {
            (exeObject, null, "Hash mismatch"),
            (iniChunk, null, "Missing file resource"),
            (diff, "1.0.0", "Missing diff resource"),
        };
        foreach (var (storeFile, installed, message) in cases)
        {
            var original = File.ReadAllBytes(storeFile);
            // Only the exe case keeps the file present with wrong bytes, so it fails its hash
            // check; the other cases delete the file.
            if (message == "Hash mismatch")
                File.WriteAllText(storeFile, "damaged");
            else
                File.Delete(storeFile);
            // The finally block restores the original bytes even when an assertion fails, because
            // every later test shares the store.
            try
            {
                // Each case gets a new folder and a new check, so the apply plans against the
                // damaged store.
                await PrepareGameAsync(installed);
                await Service.CheckForUpdatesAsync();
                var progress = new Recorder();
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.ApplyUpdateAsync(progress));

                // Each failure must surface as an InvalidOperationException, leave Failed as the
                // last phase, and map to the content-error key whatever its exact message.
                Assert.Contains(message, error.Message);
                Assert.Equal(UpdatePhase.Failed, progress.Reports.Last().Phase);
                Assert.Equal("TEXT_UPDATE_FAILED_CONTENT", UpdateFailureMessageResolver.GetMessageKey(error));
            }
            finally
            {
                File.WriteAllBytes(storeFile, original);
            }
        }
    }

    [Fact]
    public async Task Unreadable_registry_fails_the_check_as_a_network_error()
    {
        await PrepareGameAsync("1.0.0");
        // A registry URL the server does not serve makes the check fail while fetching the
        // registry.
        ConfigManager.Config!.UpdateRegistryUrls = ["http://cdn1.example/missing/registry.json"];

        // Any exception type is accepted; the test only checks that the resolver classes it as a
        // network failure.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Service.CheckForUpdatesAsync());

        Assert.Equal("TEXT_UPDATE_FAILED_NETWORK", UpdateFailureMessageResolver.GetMessageKey(error));
    }

    /// <summary>Keeps every report in order, as they come from the update's own threads.</summary>
    private sealed class Recorder : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Report runs on the update's threads while the test reads, so the queue is concurrent,
        /// and ToArray returns a snapshot in enqueue order.
        /// </summary>
        private readonly ConcurrentQueue<UpdateProgress> _reports = new();

        /// <summary>
        /// Each read builds a new snapshot, so two calls to Last() can differ as reports keep
        /// arriving.
        /// </summary>
        public IReadOnlyList<UpdateProgress> Reports => _reports.ToArray();

        public void Report(UpdateProgress value) => _reports.Enqueue(value);

        /// <summary>
        /// Polls every 20 ms and fails the test after 30 seconds instead of hanging when no report
        /// ever matches.
        /// </summary>
        public async Task WaitForAsync(Func<UpdateProgress, bool> condition)
        {
            var deadline = Stopwatch.StartNew();
            while (!_reports.Any(condition))
            {
                Assert.True(deadline.Elapsed < TimeSpan.FromSeconds(30), "no such progress report");
                await Task.Delay(20);
            }
        }
    }
}
