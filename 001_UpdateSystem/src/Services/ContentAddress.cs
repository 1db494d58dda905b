/*
 * Builds the relative resource names and local paths of the content-addressed store, placing
 * files, chunks and diffs in subfolders named after the first two characters of a hash.
 */
using System.IO;

namespace UpdateSystem.Services;

/// <summary>内容寻址仓库的路径/资源名约定（服务器与客户端共用，保证两端一致）。</summary>
public static class ContentAddress
{
    public const string FilesDir = "files";
    public const string ChunksDir = "chunks";
    public const string DiffsDir = "diffs";

    /// <summary>取哈希（或请求名）前两位作为分片子目录；不足两位时左侧补零，仓库与服务器的分片方式必须一致。</summary>
    public static string ShardPrefix(string hashOrName)
    {
        // Examples: "AB12…" gives "ab", "a" gives "0a", and null or empty gives "00".
        if (string.IsNullOrEmpty(hashOrName)) return "00";
        return hashOrName.Length >= 2
            ? hashOrName.Substring(0, 2).ToLowerInvariant()
            : hashOrName.ToLowerInvariant().PadLeft(2, '0');
    }

    public static string FileResource(string hash) => $"{FilesDir}/{ShardPrefix(hash)}/{hash}";

    public static string ChunkResource(string hash) => $"{ChunksDir}/{ShardPrefix(hash)}/{hash}";

    /// <summary>
    /// Diffs are sharded by the source hash only, so every diff from one old file version lands in
    /// one folder, e.g. diffs/ab/ab12…_cd34….hdiff.
    /// </summary>
    public static string DiffResource(string fromHash, string toHash)
        => $"{DiffsDir}/{ShardPrefix(fromHash)}/{fromHash}_{toHash}.hdiff";

    /// <summary>
    /// Resource names always use '/', which is swapped for the platform separator before joining
    /// with the root.
    /// </summary>
    public static string ToLocalPath(string root, string resource)
        => Path.Combine(root, resource.Replace('/', Path.DirectorySeparatorChar));
}
