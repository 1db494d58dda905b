using System.Linq;
using System.Text.Json.Serialization;

namespace UpdateSystem.Models;

/// <summary>
/// 增量补丁包的数据结构
/// </summary>
public record PatchPackageManifest
{
    /// <summary>
    /// 补丁适用的源版本号（从哪个版本升级）
    /// </summary>
    [JsonPropertyName("fromVersion")]
    public string FromVersion { get; init; } = string.Empty;

    /// <summary>
    /// 补丁升级到的目标版本号
    /// </summary>
    [JsonPropertyName("toVersion")]
    public string ToVersion { get; init; } = string.Empty;

    /// <summary>
    /// 补丁生成时间戳
    /// </summary>
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; init; }

    /// <summary>
    /// 哈希算法标识
    /// </summary>
    [JsonPropertyName("hashAlgorithm")]
    public string HashAlgorithm { get; init; } = "sha256";

    /// <summary>
    /// 文件操作列表（增加、修改、删除）
    /// </summary>
    [JsonPropertyName("operations")]
    public List<FileOperation> Operations { get; init; } = new();

    /// <summary>
    /// 目标版本的总大小（所有文件解压后的总大小，单位：字节）
    /// </summary>
    [JsonPropertyName("targetTotalSize")]
    public long TargetTotalSize { get; init; }

    /// <summary>
    /// 此补丁压缩包的大小（实际需要下载的大小，单位：字节）
    /// </summary>
    [JsonPropertyName("downloadSize")]
    public long DownloadSize { get; init; }

    /// <summary>
    /// 增加文件数量
    /// </summary>
    [JsonIgnore]
    public int AddCount => Operations.Count(o => o.Type == FileOperationType.Add);

    /// <summary>
    /// 修改文件数量
    /// </summary>
    [JsonIgnore]
    public int ModifyCount => Operations.Count(o => o.Type == FileOperationType.Modify);

    /// <summary>
    /// 删除文件数量
    /// </summary>
    [JsonIgnore]
    public int DeleteCount => Operations.Count(o => o.Type == FileOperationType.Delete);
}
