using UpdateSystem.Services;

namespace UpdateSystem.Models;

/// <summary>
/// 一次更新进度报告
/// </summary>
public record UpdateProgress
{
    /// <summary>
    /// 当前阶段
    /// </summary>
    public UpdatePhase Phase { get; init; }

    /// <summary>
    /// 完成百分比（0 到 100）
    /// </summary>
    public double Percentage { get; init; }

    /// <summary>
    /// 预计剩余时间；速度未知时为 null
    /// </summary>
    public TimeSpan? Eta { get; init; }

    /// <summary>
    /// 已完成字节数（含本地已有、无需下载的部分）
    /// </summary>
    public long DownloadedBytes { get; init; }

    /// <summary>
    /// 总字节数
    /// </summary>
    public long TotalBytes { get; init; }

    /// <summary>
    /// 当前下载速度（字节/秒）
    /// </summary>
    public long BytesPerSecond { get; init; }

    /// <summary>
    /// 是否处于暂停
    /// </summary>
    public bool IsPaused { get; init; }

    /// <summary>
    /// 失败时的错误信息
    /// </summary>
    public string? Error { get; init; }
}
