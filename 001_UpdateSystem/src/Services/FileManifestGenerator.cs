/*
 * Walks a version directory and builds a FileManifest that records each file's relative path,
 * size, SHA-256 hash and patch strategy. GenerateAsync lists, filters and sorts the files, then
 * passes each one to CreateFileEntryAsync. That method picks a strategy with DecideStrategy and,
 * for Chunked or BinaryDiff files, also hashes fixed-size chunks. Files are handled one at a time:
 * each is read once for the whole-file hash and read again for the chunk hashes. Options set the
 * chunk size, the size threshold, the extension sets and the ignored path prefixes.
 */
using System.Security.Cryptography;
using UpdateSystem.Models;

namespace UpdateSystem.Services;

/// <summary>
/// 生成单版本的 FileManifest：每个文件整体哈希 + 分块哈希。
/// </summary>
public class FileManifestGenerator
{
    public record Options
    {
        /// <summary>分块大小，默认 4MB</summary>
        public long ChunkSize { get; init; } = 4 * 1024 * 1024;

        /// <summary>64MB 以下的文件一律整包替换</summary>
        public long LargeFileThreshold { get; init; } = 64L * 1024 * 1024;

        /// <summary>
        /// Extensions listed here get WholeFile regardless of size. Matching is case-insensitive,
        /// and entries need the leading dot because Path.GetExtension returns it.
        /// </summary>
        public HashSet<string> ForceWholeFileExtensions { get; init; } = new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> BinaryDiffExtensions { get; init; } = new(StringComparer.OrdinalIgnoreCase)
        {
            ".pak", ".ucas", ".utoc", ".bin", ".dat"
        };

        /// <summary>
        /// Prefixes are matched case-insensitively against the '/'-separated relative path, so
        /// "logs/" skips everything under a top-level logs folder.
        /// </summary>
        public List<string> IgnorePathPrefixes { get; init; } = [];

        /// <summary>
        /// When false, large files still get the Chunked or BinaryDiff strategy but an empty chunk
        /// list.
        /// </summary>
        public bool ComputeChunks { get; init; } = true;
    }

    private readonly Options _options;

    public FileManifestGenerator(Options? options = null)
    {
        _options = options ?? new Options();
    }

    public async Task<FileManifest> GenerateAsync(
        string rootDirectory,
        string version,
        IProgress<(int Processed, int Total, string Current)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(rootDirectory))
            throw new DirectoryNotFoundException($"Version directory not found: {rootDirectory}");

        var fullRoot = Path.GetFullPath(rootDirectory);
        // Paths are made relative with '/' separators before filtering. They are sorted ordinally,
        // so the manifest order does not depend on enumeration order or culture.
        var allFiles = Directory.EnumerateFiles(fullRoot, "*", SearchOption.AllDirectories)
            .Select(f => (Full: f, Relative: ToRelativePath(fullRoot, f)))
            .Where(f => !IsIgnored(f.Relative))
            .OrderBy(f => f.Relative, StringComparer.Ordinal)
            .ToList();

        var entries = new List<FileEntry>(allFiles.Count);
        long totalSize = 0;
        int processed = 0;

        foreach (var (fileFull, fileRelative) in allFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Files are awaited one after another, so progress reports follow the sorted order,
            // with Processed running from 1 to Total.
            var entry = await CreateFileEntryAsync(fileFull, fileRelative, cancellationToken);
            entries.Add(entry);
            totalSize += entry.Size;
            processed++;

            progress?.Report((processed, allFiles.Count, fileRelative));
        }

        return new FileManifest
        {
            Version = version,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            HashAlgorithm = "sha256",
            TotalSize = totalSize,
            FileCount = entries.Count,
            Files = entries
        };
    }

    private async Task<FileEntry> CreateFileEntryAsync(string absolutePath, string relativePath, CancellationToken cancellationToken)
    {
        var fileInfo = new FileInfo(absolutePath);
        var strategy = DecideStrategy(relativePath, fileInfo.Length);
        var fileHash = await ComputeFileHashAsync(absolutePath, cancellationToken);

        var chunks = new List<FileChunk>();
        // Chunks are only computed for the two strategies that patch part of a file. An empty file
        // is skipped, since it would yield zero chunks anyway.
        if (_options.ComputeChunks &&
            (strategy == FilePatchStrategy.Chunked || strategy == FilePatchStrategy.BinaryDiff) &&
            fileInfo.Length > 0)
        {
            chunks = await ComputeChunksAsync(absolutePath, fileInfo.Length, cancellationToken);
        }

        return new FileEntry
        {
            Path = relativePath,
            Size = fileInfo.Length,
            Hash = fileHash,
            Strategy = strategy,
            Chunks = chunks
        };
    }

    /// <summary>
    /// Checks run in order: forced extension, then size below the threshold, then the binary-diff
    /// extension set. With default options, a 100 MB ".pak" gives BinaryDiff, a 100 MB ".exe" gives
    /// Chunked, and a 10 MB ".pak" gives WholeFile.
    /// </summary>
    public FilePatchStrategy DecideStrategy(string relativePath, long size)
    {
        var ext = Path.GetExtension(relativePath);

        if (_options.ForceWholeFileExtensions.Contains(ext))
            return FilePatchStrategy.WholeFile;

        if (size < _options.LargeFileThreshold)
            return FilePatchStrategy.WholeFile;

        if (_options.BinaryDiffExtensions.Contains(ext))
            return FilePatchStrategy.BinaryDiff;

        return FilePatchStrategy.Chunked;
    }

    public static async Task<string> ComputeFileHashAsync(string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        using var sha = SHA256.Create();
        var hashBytes = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private async Task<List<FileChunk>> ComputeChunksAsync(string filePath, long fileSize, CancellationToken cancellationToken)
    {
        var chunks = new List<FileChunk>();
        // Example: a 10 MB file with 4 MB chunks gives 3 chunks of 4 MB, 4 MB and 2 MB, the last
        // one at offset 8 MB.
        int chunkCount = (int)Math.Ceiling((double)fileSize / _options.ChunkSize);

        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        using var sha = SHA256.Create();
        // One buffer of ChunkSize bytes is reused for every chunk, so ChunkSize also bounds the
        // memory this method holds.
        var buffer = new byte[_options.ChunkSize];

        for (int index = 0; index < chunkCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            long offset = index * _options.ChunkSize;
            long readSize = Math.Min(_options.ChunkSize, fileSize - offset);

            int total = 0;
            // ReadAsync may return fewer bytes than requested, so the loop keeps reading until the
            // chunk is full or the stream ends.
            while (total < readSize)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(total, (int)readSize - total), cancellationToken);
                if (n == 0) break;
                total += n;
            }

            // ComputeHash starts fresh on each call, so one SHA256 instance serves every chunk
            // independently.
            var chunkBytes = sha.ComputeHash(buffer, 0, (int)readSize);
            chunks.Add(new FileChunk
            {
                Index = index,
                Offset = offset,
                Size = readSize,
                Hash = Convert.ToHexString(chunkBytes).ToLowerInvariant()
            });
        }

        return chunks;
    }

    private bool IsIgnored(string relativePath)
    {
        foreach (var prefix in _options.IgnorePathPrefixes)
        {
            if (relativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string ToRelativePath(string root, string absolute)
    {
        var relative = Path.GetRelativePath(root, absolute);
        // On Windows GetRelativePath returns backslashes; converting them to '/' gives the same
        // relative paths on every platform.
        return relative.Replace('\\', '/');
    }
}
