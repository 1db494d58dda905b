/*
 * Init-only record holding one patch update run's results, which ReportUpdateCoreAsync copies
 * field by field into its payload; the strings default to empty and Error may be null.
 */
namespace SolreLia.Scripts.Telemetry;

/// <summary>
/// 一次补丁更新的遥测数据快照。
/// </summary>
internal sealed record UpdateTelemetrySnapshot
{
    public string FromVersion { get; init; } = string.Empty;

    public string ToVersion { get; init; } = string.Empty;

    public bool Success { get; init; }

    public long DurationMilliseconds { get; init; }

    public long DownloadedBytes { get; init; }

    public long AverageBytesPerSecond { get; init; }

    public long PeakBytesPerSecond { get; init; }

    public string? Error { get; init; }
}
