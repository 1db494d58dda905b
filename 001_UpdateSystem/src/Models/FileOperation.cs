using System.Text.Json.Serialization;

namespace UpdateSystem.Models;

/// <summary>
/// 补丁中的单个文件操作
/// </summary>
public record FileOperation
{
    /// <summary>
    /// 操作类型（增加、修改、删除）
    /// </summary>
    [JsonPropertyName("type")]
    public FileOperationType Type { get; init; }

    /// <summary>
    /// 相对于安装目录的路径，以 '/' 分隔
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// 修改前文件的哈希（仅 Modify）
    /// </summary>
    [JsonPropertyName("sourceHash")]
    public string? SourceHash { get; init; }

    /// <summary>
    /// 目标文件（Add 与 Modify）
    /// </summary>
    [JsonPropertyName("target")]
    public FileEntry? Target { get; init; }
}
