using System;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Log;
using SolreLia.Scripts.Utils;
using UpdateSystem.Models;
using UpdateSystem.Services;

namespace SolreLia.Scripts.Update;

/// <summary>
/// 游戏客户端更新：对照更新服务器检查已安装版本，按更新路径下载并应用（可暂停、可限速），校验与修复安装文件。
/// 版本注册表来自远程配置的 UpdateRegistryUrls（依次尝试）或 UpdateRegistryUrl，清单与内容相对于 UpdateCdnBaseUrl。
/// </summary>
internal sealed class GameUpdateService
{
    private const string VersionFileName = "version.json";

    /// <summary>Progress is reported on phase changes and otherwise at most four times a second.</summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    private static readonly HttpClient SHttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static GameUpdateService Instance { get; } = new();

    /// <summary>One control for every download, so Pause holds the running download and Resume releases it.</summary>
    private readonly TransferControl _control = new();
    private int _downloadLimitKbPerSec;
    private ReleaseRegistry? _registry;

    private GameUpdateService()
    {
    }

    /// <summary>The plan from the last version check; null until a check, and again after the update is applied.</summary>
    public UpdatePathPlan? CurrentPlan { get; private set; }

    public bool IsPaused => _control.IsPaused;

    /// <summary>KB/s; 0 means unlimited. Takes effect on the next batch of a running download.</summary>
    public int DownloadLimitKbPerSec
    {
        get => _downloadLimitKbPerSec;
        set
        {
            _downloadLimitKbPerSec = Math.Max(0, value);
            _control.BytesPerSecond = _downloadLimitKbPerSec * 1024L;
        }
    }

    public void Pause() => _control.Pause();

    public void Resume() => _control.Resume();

    /// <summary>Returns true when the installed version is the registry's latest; throws when no registry can be read.</summary>
    public async Task<bool> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var registry = await LoadRegistryAsync(cancellationToken).ConfigureAwait(false);
        string installed = GetInstalledVersion();
        CurrentPlan = UpdatePathPlanner.Plan(registry, installed);
        Logger.Info($"Game version check: installed='{installed}', latest='{registry.LatestVersion}', plan: {CurrentPlan.Description}");
        return installed == registry.LatestVersion;
    }

    /// <summary>The version in version.json of the game folder; empty when there is none.</summary>
    public string GetInstalledVersion()
    {
        try
        {
            string path = Path.Combine(GameMigrationService.GetEffectiveGameDirectory(), VersionFileName);
            if (!File.Exists(path))
                return string.Empty;

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("version", out var version) ? version.GetString() ?? string.Empty : string.Empty;
        }
        catch (Exception ex)
        {
            Logger.Warn("Failed to read installed game version: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs the current plan's steps into the game folder, writing version.json after each step.
    /// On failure it reports Failed with the error and rethrows.
    /// </summary>
    public async Task ApplyUpdateAsync(IProgress<UpdateProgress> progress)
    {
        // A new run starts unpaused, even if an earlier run failed while paused.
        _control.Resume();
        var tracker = new ProgressTracker(progress, _control);
        using var ticker = new CancellationTokenSource();
        var ticking = tracker.TickAsync(ticker.Token);
        try
        {
            tracker.SetPhase(UpdatePhase.Preparing);
            if (CurrentPlan == null)
                await CheckForUpdatesAsync().ConfigureAwait(false);
            var plan = CurrentPlan!;
            string gameDir = GameMigrationService.GetEffectiveGameDirectory();
            var downloader = CreateDownloader();

            // Every step's manifest is read first, so the total is known before any byte is fetched.
            var steps = new List<(UpdateStep Step, PatchPackageManifest? Patch, FileManifest? Files)>();
            foreach (var step in plan.Steps)
            {
                string resource = step.ManifestResource
                                  ?? throw new InvalidOperationException($"Failed to parse plan: step to {step.ToVersion} has no manifest");
                if (step.Kind == UpdateStepKind.ApplyPatch)
                    steps.Add((step, await downloader.GetJsonAsync<PatchPackageManifest>(resource).ConfigureAwait(false), null));
                else
                    steps.Add((step, null, await downloader.GetJsonAsync<FileManifest>(resource).ConfigureAwait(false)));
            }
            tracker.TotalBytes = steps.Sum(s => s.Patch?.Operations.Sum(o => o.Target?.Size ?? 0) ?? s.Files!.Files.Sum(f => f.Size));

            var repository = new ContentRepository(downloader, _control, tracker.AddNewBytes, tracker.AddCreditedBytes,
                ToolLocator.FindHPatch(), tracker.SetPhase);
            foreach (var (step, patch, files) in steps)
            {
                Logger.Info($"Applying {step.Kind} {step.FromVersion} -> {step.ToVersion}");
                if (patch != null)
                    await repository.ApplyAsync(gameDir, patch).ConfigureAwait(false);
                else
                    await repository.ApplyAsync(gameDir, files!.Files).ConfigureAwait(false);
                WriteInstalledVersion(gameDir, step.ToVersion);
            }

            tracker.SetPhase(UpdatePhase.Verifying);
            var manifest = await LoadReleaseManifestAsync(plan.ToVersion, CancellationToken.None).ConfigureAwait(false);
            if (manifest != null)
            {
                var mismatches = await ContentRepository.FindMismatchesAsync(gameDir, manifest).ConfigureAwait(false);
                if (mismatches.Count > 0)
                    throw new InvalidOperationException($"Hash mismatch after update: {string.Join(", ", mismatches.Select(m => m.Path))}");
            }

            CurrentPlan = null;
            tracker.SetPhase(UpdatePhase.Completed);
        }
        catch (Exception ex)
        {
            Logger.Error("Game update failed", ex);
            tracker.Fail(ex.Message);
            throw;
        }
        finally
        {
            ticker.Cancel();
            await ticking.ConfigureAwait(false);
        }
    }

    /// <summary>Every file of the installed version's manifest is present with its size and hash.</summary>
    public async Task<bool> ValidateInstallAsync()
    {
        var manifest = await LoadReleaseManifestAsync(GetInstalledVersion(), CancellationToken.None).ConfigureAwait(false);
        if (manifest == null)
            return false;

        var mismatches = await ContentRepository.FindMismatchesAsync(GameMigrationService.GetEffectiveGameDirectory(), manifest).ConfigureAwait(false);
        foreach (var entry in mismatches)
            Logger.Warn("Game file missing or damaged: " + entry.Path);
        return mismatches.Count == 0;
    }

    /// <summary>Fetches again what does not match the installed version's manifest, then validates.</summary>
    public async Task<bool> RepairAsync()
    {
        var manifest = await LoadReleaseManifestAsync(GetInstalledVersion(), CancellationToken.None).ConfigureAwait(false);
        if (manifest == null)
            return false;

        string gameDir = GameMigrationService.GetEffectiveGameDirectory();
        var mismatches = await ContentRepository.FindMismatchesAsync(gameDir, manifest).ConfigureAwait(false);
        Logger.Info($"Repairing {mismatches.Count} game file(s)");
        _control.Resume();
        var repository = new ContentRepository(CreateDownloader(), _control, null, null, ToolLocator.FindHPatch());
        await repository.ApplyAsync(gameDir, mismatches).ConfigureAwait(false);
        return await ValidateInstallAsync().ConfigureAwait(false);
    }

    private static HttpDownloader CreateDownloader() => new(SHttpClient, ConfigManager.Config?.UpdateCdnBaseUrl);

    private async Task<ReleaseRegistry> LoadRegistryAsync(CancellationToken cancellationToken)
    {
        var config = ConfigManager.Config;
        var urls = config?.UpdateRegistryUrls is { Count: > 0 } list
            ? list
            : string.IsNullOrWhiteSpace(config?.UpdateRegistryUrl) ? [] : [config.UpdateRegistryUrl];
        if (urls.Count == 0)
            throw new InvalidOperationException("No update registry URL is configured");

        Exception? last = null;
        foreach (var url in urls)
        {
            try
            {
                _registry = await CreateDownloader().GetJsonAsync<ReleaseRegistry>(url, cancellationToken).ConfigureAwait(false);
                return _registry;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                Logger.Warn($"Failed to read update registry {url}: {ex.Message}");
                last = ex;
            }
        }

        ExceptionDispatchInfo.Throw(last!);
        return null!;
    }

    /// <summary>The file manifest of a release; null when the version is empty or not in the registry.</summary>
    private async Task<FileManifest?> LoadReleaseManifestAsync(string version, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(version))
            return null;

        var registry = _registry ?? await LoadRegistryAsync(cancellationToken).ConfigureAwait(false);
        var release = registry.Releases.FirstOrDefault(r => r.Version == version);
        if (release?.FileManifestResource == null)
        {
            Logger.Warn($"No file manifest for game version '{version}'");
            return null;
        }

        return await CreateDownloader().GetJsonAsync<FileManifest>(release.FileManifestResource, cancellationToken).ConfigureAwait(false);
    }

    private static void WriteInstalledVersion(string gameDir, string version)
    {
        File.WriteAllText(Path.Combine(gameDir, VersionFileName), JsonSerializer.Serialize(new { version }));
    }

    /// <summary>Adds up the bytes of one update run and turns them into progress reports.</summary>
    private sealed class ProgressTracker(IProgress<UpdateProgress> progress, TransferControl control)
    {
        private readonly SpeedMeter _speed = new();
        /// <summary>Keeps the reports in order, so a tick taken before a phase change never lands after it.</summary>
        private readonly object _reportLock = new();
        private long _doneBytes;
        private volatile UpdatePhase _phase = UpdatePhase.Preparing;
        private string? _error;

        public long TotalBytes { get; set; }

        public void AddNewBytes(long count)
        {
            Interlocked.Add(ref _doneBytes, count);
            _speed.Add(count);
        }

        public void AddCreditedBytes(long count) => Interlocked.Add(ref _doneBytes, count);

        public void SetPhase(UpdatePhase phase)
        {
            lock (_reportLock)
            {
                _phase = phase;
                progress.Report(Snapshot());
            }
        }

        public void Fail(string error)
        {
            _error = error;
            SetPhase(UpdatePhase.Failed);
        }

        public async Task TickAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(ReportInterval, cancellationToken).ConfigureAwait(false);
                    lock (_reportLock)
                        progress.Report(Snapshot());
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private UpdateProgress Snapshot()
        {
            var phase = _phase;
            long done = Interlocked.Read(ref _doneBytes);
            long total = TotalBytes;
            // Only a download is held by a pause, so only then is the report Paused.
            bool paused = control.IsPaused && phase == UpdatePhase.Downloading;
            long speed = paused ? 0 : _speed.BytesPerSecond;
            return new UpdateProgress
            {
                Phase = paused ? UpdatePhase.Paused : phase,
                Percentage = phase == UpdatePhase.Completed ? 100 : total > 0 ? Math.Min(100, done * 100d / total) : 0,
                Eta = speed > 0 && total > done ? TimeSpan.FromSeconds((total - done) / (double)speed) : null,
                DownloadedBytes = done,
                TotalBytes = total,
                BytesPerSecond = speed,
                IsPaused = paused,
                Error = _error
            };
        }
    }
}
