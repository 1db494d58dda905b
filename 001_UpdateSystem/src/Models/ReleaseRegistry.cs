using System.Text.Json.Serialization;

namespace UpdateSystem.Models;

/// <summary>
/// 版本注册表（版本文件）
/// </summary>
public record ReleaseRegistry
{
    /// <summary>
    /// 最新版本号
    /// </summary>
    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; init; } = string.Empty;

    /// <summary>
    /// 可用的发布版本列表
    /// </summary>
    [JsonPropertyName("releases")]
    public List<ReleaseInfo> Releases { get; init; } = new();

    /// <summary>
    /// 增量补丁列表
    /// </summary>
    [JsonPropertyName("patches")]
    public List<PatchInfo> Patches { get; init; } = new();
}
