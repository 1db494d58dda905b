using System.Text.Json.Serialization;

namespace UpdateSystem.Models;

/// <summary>
/// 单个版本的文件清单
/// </summary>
public record FileManifest
{
    /// <summary>
    /// 版本号
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// 清单生成时间戳
    /// </summary>
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; init; }

    /// <summary>
    /// 哈希算法标识
    /// </summary>
    [JsonPropertyName("hashAlgorithm")]
    public string HashAlgorithm { get; init; } = "sha256";

    /// <summary>
    /// 所有文件的总大小（单位：字节）
    /// </summary>
    [JsonPropertyName("totalSize")]
    public long TotalSize { get; init; }

    /// <summary>
    /// 文件数量
    /// </summary>
    [JsonPropertyName("fileCount")]
    public int FileCount { get; init; }

    /// <summary>
    /// 文件列表
    /// </summary>
    [JsonPropertyName("files")]
    public List<FileEntry> Files { get; init; } = new();
}

/// <summary>
/// 清单中的单个文件
/// </summary>
public record FileEntry
{
    /// <summary>
    /// 相对于安装目录的路径，以 '/' 分隔
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// 文件大小（单位：字节）
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; init; }

    /// <summary>
    /// 整个文件的哈希（小写十六进制）
    /// </summary>
    [JsonPropertyName("hash")]
    public string Hash { get; init; } = string.Empty;

    /// <summary>
    /// 更新策略
    /// </summary>
    [JsonPropertyName("strategy")]
    public FilePatchStrategy Strategy { get; init; }

    /// <summary>
    /// 分块列表；整包替换的文件为空
    /// </summary>
    [JsonPropertyName("chunks")]
    public List<FileChunk> Chunks { get; init; } = new();
}

/// <summary>
/// 文件中的一个分块
/// </summary>
public record FileChunk
{
    /// <summary>
    /// 分块序号
    /// </summary>
    [JsonPropertyName("index")]
    public int Index { get; init; }

    /// <summary>
    /// 分块在文件中的偏移（单位：字节）
    /// </summary>
    [JsonPropertyName("offset")]
    public long Offset { get; init; }

    /// <summary>
    /// 分块大小（单位：字节）
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; init; }

    /// <summary>
    /// 分块哈希（小写十六进制）
    /// </summary>
    [JsonPropertyName("hash")]
    public string Hash { get; init; } = string.Empty;
}
