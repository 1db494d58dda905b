// Stand-in for the update server's publishing side, which cannot be had here. Each subfolder of a folder
// is a game version; FileManifestGenerator describes each, and the store is laid out as the client reads
// it, relative to the CDN base URL:
//   files/, chunks/, diffs/   content by ContentAddress (diffs in the hpatchz stand-in's own format)
//   manifests/<version>.json  each version's FileManifest
//   patches/<from>_<to>.json  a PatchPackageManifest for each consecutive pair of versions
//   registry.json             the ReleaseRegistry
using System.Text.Json;
using HPatchStandIn;
using UpdateSystem.Models;
using UpdateSystem.Services;

namespace StandIn;

public static class Publisher
{
    /// <summary>The folder under the root that the remote config's update URLs point at.</summary>
    public const string StoreDirectory = "game";

    /// <summary>Makes a fresh root: the data folder without versions/, and the store published from versions/.</summary>
    public static async Task PrepareRootAsync(string dataDir, string root, FileManifestGenerator.Options options)
    {
        if (Directory.Exists(root))
            Directory.Delete(root, recursive: true);

        string versions = Path.Combine(dataDir, "versions");
        foreach (var file in Directory.EnumerateFiles(dataDir, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(dataDir, file);
            if (file.StartsWith(versions + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                continue;
            string target = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        await PublishAsync(versions, Path.Combine(root, StoreDirectory), options);
    }

    public static async Task<ReleaseRegistry> PublishAsync(string versionsDir, string outDir, FileManifestGenerator.Options options)
    {
        var versions = Directory.GetDirectories(versionsDir)
            .Select(Path.GetFileName)
            .OfType<string>()
            .OrderBy(v => Version.TryParse(v, out var parsed) ? parsed : new Version())
            .ThenBy(v => v, StringComparer.Ordinal)
            .ToList();

        var generator = new FileManifestGenerator(options);
        var releases = new List<ReleaseInfo>();
        var patches = new List<PatchInfo>();
        FileManifest? previous = null;

        foreach (var version in versions)
        {
            string versionDir = Path.Combine(versionsDir, version);
            var manifest = await generator.GenerateAsync(versionDir, version);
            foreach (var entry in manifest.Files)
                StoreContent(versionDir, entry, outDir);

            string manifestResource = $"manifests/{version}.json";
            WriteJson(outDir, manifestResource, manifest);
            releases.Add(new ReleaseInfo
            {
                Version = version,
                ReleaseDate = Directory.GetLastWriteTimeUtc(versionDir),
                FullDownloadSize = manifest.TotalSize,
                FileManifestResource = manifestResource
            });

            if (previous != null)
                patches.Add(PublishPatch(versionsDir, previous, manifest, outDir));
            previous = manifest;
        }

        var registry = new ReleaseRegistry
        {
            LatestVersion = versions.LastOrDefault() ?? string.Empty,
            Releases = releases,
            Patches = patches
        };
        WriteJson(outDir, "registry.json", registry);
        return registry;
    }

    private static void StoreContent(string versionDir, FileEntry entry, string outDir)
    {
        string source = ContentAddress.ToLocalPath(versionDir, entry.Path);
        if (entry.Chunks.Count == 0)
        {
            Copy(source, 0, entry.Size, ContentAddress.ToLocalPath(outDir, ContentAddress.FileResource(entry.Hash)));
            return;
        }

        foreach (var chunk in entry.Chunks)
            Copy(source, chunk.Offset, chunk.Size, ContentAddress.ToLocalPath(outDir, ContentAddress.ChunkResource(chunk.Hash)));
    }

    private static PatchInfo PublishPatch(string versionsDir, FileManifest from, FileManifest to, string outDir)
    {
        var oldFiles = from.Files.ToDictionary(f => f.Path);
        var newPaths = to.Files.Select(f => f.Path).ToHashSet();
        var operations = new List<FileOperation>();
        long downloadSize = 0;

        foreach (var target in to.Files)
        {
            oldFiles.TryGetValue(target.Path, out var old);
            if (old != null && old.Hash == target.Hash)
                continue;

            if (old != null && target.Strategy == FilePatchStrategy.BinaryDiff)
            {
                byte[] diff = SimpleDiff.Create(
                    File.ReadAllBytes(ContentAddress.ToLocalPath(Path.Combine(versionsDir, from.Version), old.Path)),
                    File.ReadAllBytes(ContentAddress.ToLocalPath(Path.Combine(versionsDir, to.Version), target.Path)));
                string diffPath = ContentAddress.ToLocalPath(outDir, ContentAddress.DiffResource(old.Hash, target.Hash));
                Directory.CreateDirectory(Path.GetDirectoryName(diffPath)!);
                File.WriteAllBytes(diffPath, diff);
                downloadSize += diff.Length;
            }
            else
            {
                // A chunked file only fetches the chunks that differ from the old file at the same offset.
                downloadSize += target.Chunks.Count == 0
                    ? target.Size
                    : target.Chunks.Where(c => old?.Chunks.Any(o => o.Offset == c.Offset && o.Hash == c.Hash) != true).Sum(c => c.Size);
            }

            operations.Add(new FileOperation
            {
                Type = old == null ? FileOperationType.Add : FileOperationType.Modify,
                Path = target.Path,
                SourceHash = old?.Hash,
                Target = target
            });
        }

        operations.AddRange(from.Files
            .Where(f => !newPaths.Contains(f.Path))
            .Select(f => new FileOperation { Type = FileOperationType.Delete, Path = f.Path }));

        string resource = $"patches/{from.Version}_{to.Version}.json";
        WriteJson(outDir, resource, new PatchPackageManifest
        {
            FromVersion = from.Version,
            ToVersion = to.Version,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Operations = operations,
            TargetTotalSize = to.TotalSize,
            DownloadSize = downloadSize
        });

        return new PatchInfo
        {
            FromVersion = from.Version,
            ToVersion = to.Version,
            DownloadSize = downloadSize,
            PatchManifestResource = resource
        };
    }

    private static void Copy(string source, long offset, long size, string destination)
    {
        var bytes = new byte[size];
        using (var input = File.OpenRead(source))
        {
            input.Seek(offset, SeekOrigin.Begin);
            input.ReadExactly(bytes);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.WriteAllBytes(destination, bytes);
    }

    private static void WriteJson<T>(string outDir, string resource, T value)
    {
        string path = ContentAddress.ToLocalPath(outDir, resource);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }
}
