using System.Text.Json.Serialization;

namespace UpdateSystem.Models;

/// <summary>
/// 增量补丁信息
/// </summary>
public record PatchInfo
{
    /// <summary>
    /// 源版本号
    /// </summary>
    [JsonPropertyName("fromVersion")]
    public string FromVersion { get; init; } = string.Empty;

    /// <summary>
    /// 目标版本号
    /// </summary>
    [JsonPropertyName("toVersion")]
    public string ToVersion { get; init; } = string.Empty;

    /// <summary>
    /// 补丁压缩包大小（实际需要下载的大小，单位：字节）
    /// </summary>
    [JsonPropertyName("downloadSize")]
    public long DownloadSize { get; init; }

    /// <summary>
    /// 补丁文件清单资源名称
    /// </summary>
    [JsonPropertyName("patchManifest")]
    public string? PatchManifestResource { get; init; }
}
