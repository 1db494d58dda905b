using System.Text.Json.Serialization;

namespace UpdateSystem.Models;

/// <summary>
/// 发布版本信息
/// </summary>
public record ReleaseInfo
{
    /// <summary>
    /// 版本号
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// 发布日期
    /// </summary>
    [JsonPropertyName("releaseDate")]
    public DateTime ReleaseDate { get; init; }

    /// <summary>
    /// 全量更新包的大小（单位：字节）
    /// </summary>
    [JsonPropertyName("fullDownloadSize")]
    public long FullDownloadSize { get; init; }

    /// <summary>
    /// 全量更新包内部的文件清单资源名称
    /// </summary>
    [JsonPropertyName("fileManifest")]
    public string? FileManifestResource { get; init; }
}
