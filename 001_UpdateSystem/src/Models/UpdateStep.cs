using System.Text.Json.Serialization;

namespace UpdateSystem.Models;

/// <summary>
/// 更新步骤
/// </summary>
public record UpdateStep
{
    /// <summary>
    /// 步骤类型
    /// </summary>
    [JsonPropertyName("kind")]
    public UpdateStepKind Kind { get; init; }

    /// <summary>
    /// 源版本号
    /// </summary>
    [JsonPropertyName("fromVersion")]
    public string? FromVersion { get; init; }

    /// <summary>
    /// 目标版本号
    /// </summary>
    [JsonPropertyName("toVersion")]
    public string ToVersion { get; init; } = string.Empty;

    /// <summary>
    /// 步骤的下载大小
    /// </summary>
    [JsonPropertyName("downloadSize")]
    public long DownloadSize { get; init; }

    /// <summary>
    /// 资源名称（补丁清单或发布清单）
    /// </summary>
    [JsonPropertyName("manifestResource")]
    public string? ManifestResource { get; init; }
}
