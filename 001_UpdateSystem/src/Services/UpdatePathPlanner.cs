using UpdateSystem.Models;

namespace UpdateSystem.Services;

/// <summary>
/// 由版本注册表与已安装版本得出更新路径：最便宜的补丁链与最新版本全量包比较下载量，取较小者。
/// </summary>
public static class UpdatePathPlanner
{
    private const string StrategyNone = "none";
    private const string StrategyPatch = "patch";
    private const string StrategyFull = "full";

    public static UpdatePathPlan Plan(ReleaseRegistry registry, string? installedVersion)
    {
        string from = installedVersion ?? string.Empty;
        string latest = registry.LatestVersion;
        if (from == latest)
        {
            return new UpdatePathPlan
            {
                Strategy = StrategyNone,
                FromVersion = from,
                ToVersion = latest,
                Description = $"{latest} is up to date"
            };
        }

        var release = registry.Releases.FirstOrDefault(r => r.Version == latest)
                      ?? throw new InvalidOperationException($"Failed to parse registry: latest version {latest} has no release");

        // An empty or unknown installed version has no chain and gets the full install.
        var chain = string.IsNullOrEmpty(from) ? null : FindCheapestChain(registry.Patches, from, latest);
        long? chainSize = chain?.Sum(p => p.DownloadSize);

        if (chain != null && chainSize < release.FullDownloadSize)
        {
            return new UpdatePathPlan
            {
                Strategy = StrategyPatch,
                FromVersion = from,
                ToVersion = latest,
                Steps = chain.Select(p => new UpdateStep
                {
                    Kind = UpdateStepKind.ApplyPatch,
                    FromVersion = p.FromVersion,
                    ToVersion = p.ToVersion,
                    DownloadSize = p.DownloadSize,
                    ManifestResource = p.PatchManifestResource
                }).ToList(),
                TotalDownloadSize = chainSize.Value,
                PatchChainSize = chainSize,
                FullDownloadSize = release.FullDownloadSize,
                PatchChainLength = chain.Count,
                Description = $"Patch {from} -> {latest} in {chain.Count} step(s), {chainSize} bytes"
            };
        }

        return new UpdatePathPlan
        {
            Strategy = StrategyFull,
            FromVersion = from,
            ToVersion = latest,
            Steps =
            [
                new UpdateStep
                {
                    Kind = UpdateStepKind.FullInstall,
                    FromVersion = string.IsNullOrEmpty(from) ? null : from,
                    ToVersion = latest,
                    DownloadSize = release.FullDownloadSize,
                    ManifestResource = release.FileManifestResource
                }
            ],
            TotalDownloadSize = release.FullDownloadSize,
            PatchChainSize = chainSize,
            FullDownloadSize = release.FullDownloadSize,
            PatchChainLength = chain?.Count ?? 0,
            Description = $"Full install of {latest}, {release.FullDownloadSize} bytes"
        };
    }

    /// <summary>Dijkstra over the patches by download size; null when no chain reaches the target.</summary>
    private static List<PatchInfo>? FindCheapestChain(List<PatchInfo> patches, string from, string to)
    {
        var best = new Dictionary<string, (long Cost, PatchInfo? Via)> { [from] = (0, null) };
        var queue = new PriorityQueue<string, long>();
        var settled = new HashSet<string>();
        queue.Enqueue(from, 0);

        while (queue.TryDequeue(out var version, out var cost))
        {
            if (!settled.Add(version))
                continue;
            if (version == to)
                break;

            foreach (var patch in patches.Where(p => p.FromVersion == version))
            {
                long next = cost + patch.DownloadSize;
                if (!best.TryGetValue(patch.ToVersion, out var known) || next < known.Cost)
                {
                    best[patch.ToVersion] = (next, patch);
                    queue.Enqueue(patch.ToVersion, next);
                }
            }
        }

        if (!best.ContainsKey(to))
            return null;

        var chain = new List<PatchInfo>();
        for (var version = to; best[version].Via is { } patch; version = patch.FromVersion)
            chain.Insert(0, patch);
        return chain;
    }
}
