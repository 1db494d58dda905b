/*
 * Sends launcher activity and patch update reports to the telemetry endpoints of the configured
 * feedback server as fire-and-forget tasks. Each public entry point checks IsEnabled and a
 * per-kind in-progress flag, then hands its work to RunSafelyAsync, which logs any exception as a
 * warning and clears the flag afterwards. For a failed update, the logs are first bundled and
 * uploaded, the returned hash is attached to the report, and the bundle is deleted at the end.
 * Both kinds of report are sent through PostAsync, which turns a non-success response into an
 * HttpRequestException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Feedback;
using SolreLia.Scripts.Log;
using SolreLia.Scripts.Utils;

namespace SolreLia.Scripts.Telemetry;

/// <summary>
/// 遥测上报：统计启动器活跃与补丁更新数据。
///
/// 仅上报机器标识、启动器版本、系统、更新版本、耗时、字节数等数据。
/// 更新失败时附带一份日志包，用于排错分析。
///
/// 健壮性：采用 fire-and-forget（后台异步），所有异常在内部吞掉并写日志，
/// 绝不中断补丁更新或游戏启动主流程；遥测关闭/未配置网关时静默跳过。
/// </summary>
internal static class TelemetryService
{
    // 独立 HttpClient，与遥测/反馈共用同一上传网关。
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// 1 while an activity report is running, otherwise 0; these flags are swapped with
    /// Interlocked, so a concurrent caller sees 1 and returns.
    /// </summary>
    private static int _activityInProgress;
    private static int _updateInProgress;

    /// <summary>
    /// Requires a loaded config with telemetry turned on and a non-blank feedback server URL;
    /// PostAsync and the log upload read that URL.
    /// </summary>
    public static bool IsEnabled =>
        ConfigManager.Config is { EnableTelemetry: true } config &&
        !string.IsNullOrWhiteSpace(config.FeedbackServerUrl);

    /// <summary>
    /// 后台上报本次会话的启动器活跃。应在进入主界面后调用一次（fire-and-forget）。
    /// </summary>
    public static void ReportActivityInBackground()
    {
        // The flag is taken only when telemetry is enabled, because && stops before the Exchange;
        // the completion callback passed to RunSafelyAsync releases it.
        if (!IsEnabled || Interlocked.Exchange(ref _activityInProgress, 1) != 0)
        {
            return;
        }

        _ = RunSafelyAsync(ReportActivityCoreAsync, "Activity telemetry",
            () => Interlocked.Exchange(ref _activityInProgress, 0));
    }

    /// <summary>
    /// 后台上报一次补丁更新结果。应在更新流程收尾（finally）后调用（fire-and-forget）。
    /// 失败时额外打包并上传日志包，日志包在上报结束后删除。
    /// </summary>
    /// <param name="snapshot">更新遥测快照。</param>
    public static void ReportUpdateInBackground(UpdateTelemetrySnapshot snapshot)
    {
        // A report that arrives while another update report is still running is dropped, not
        // queued; the warning is logged only when telemetry is on.
        if (!IsEnabled || Interlocked.Exchange(ref _updateInProgress, 1) != 0)
        {
            if (IsEnabled)
            {
                TryLogWarning("Update telemetry already in progress; duplicate report skipped.");
            }

            return;
        }

        _ = RunSafelyAsync(() => ReportUpdateCoreAsync(snapshot), "Update telemetry",
            () => Interlocked.Exchange(ref _updateInProgress, 0));
    }

    private static async Task ReportActivityCoreAsync()
    {
        var payload = new
        {
            machineId = MachineId.Get(),
            launcherVersion = GetLauncherVersion(),
            os = "Windows",
        };

        await PostAsync("/api/telemetry/activity", payload);
    }

    private static async Task ReportUpdateCoreAsync(UpdateTelemetrySnapshot snapshot)
    {
        string? zipPath = null;
        try
        {
            string? logHash = null;
            if (!snapshot.Success)
            {
                // 更新失败时打包日志并上传，便于定位更新失败原因。
                // 成功时不打包，避免多余的 IO 与上传。
                zipPath = await Task.Run(FeedbackLogPackager.TryCreateLogBundle);
                // A null or empty path means no bundle was produced, and the report then goes out
                // with logHash set to null.
                if (!string.IsNullOrEmpty(zipPath))
                {
                    var uploader = new FeedbackService(
                        ConfigManager.Config!.FeedbackServerUrl,
                        TimeSpan.FromSeconds(20));
                    // If bundling or uploading throws, the update report itself is not posted; the
                    // exception reaches RunSafelyAsync, and the finally below still deletes the
                    // bundle.
                    logHash = await uploader.UploadLogAsync(zipPath);
                }
            }

            var payload = new
            {
                machineId = MachineId.Get(),
                launcherVersion = GetLauncherVersion(),
                os = "Windows",
                fromVersion = snapshot.FromVersion,
                toVersion = snapshot.ToVersion,
                success = snapshot.Success,
                durationMilliseconds = snapshot.DurationMilliseconds,
                downloadedBytes = snapshot.DownloadedBytes,
                averageBytesPerSecond = snapshot.AverageBytesPerSecond,
                peakBytesPerSecond = snapshot.PeakBytesPerSecond,
                error = snapshot.Error,
                logHash,
            };

            await PostAsync("/api/telemetry/update", payload);
        }
        finally
        {
            // 无论成功失败（含 HttpRequestException 抛出路径）都清理临时日志包。
            if (!string.IsNullOrEmpty(zipPath))
            {
                FeedbackLogPackager.SafeDelete(zipPath);
            }
        }
    }

    /// <summary>
    /// Exceptions that operation() throws synchronously are caught too, because the call sits
    /// inside try; completed runs in every case, so an in-progress flag is cleared even after a
    /// failure.
    /// </summary>
    private static async Task RunSafelyAsync(Func<Task> operation, string operationName, Action completed)
    {
        try
        {
            await operation().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLogWarning($"{operationName} failed (ignored): {ex.Message}");
        }
        finally
        {
            try
            {
                completed();
            }
            catch
            {
                // 任何清理也绝不影响主流程。
            }
        }
    }

    private static void TryLogWarning(string message)
    {
        try
        {
            Logger.Warn(message);
        }
        catch
        {
            // 日志不可用也不影响遥测静默失败。
        }
    }

    /// <summary>POST JSON 到遥测接口；非成功状态码把响应体带进异常便于排错。</summary>
    private static async Task PostAsync<T>(string path, T payload)
    {
        // 仅去除尾部斜杠后拼接路径。
        string baseUrl = ConfigManager.Config!.FeedbackServerUrl.TrimEnd('/');
        // Example: a configured URL ending in "/" loses that slash before "/api/telemetry/update"
        // is appended, giving a single slash. A timeout, which is 10 s on the shared Http client,
        // or a network error throws from here before the status check.
        var response = await Http.PostAsJsonAsync(baseUrl + path, payload);

        try
        {
            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {body}");
            }
        }
        finally
        {
            response.Dispose();
        }
    }

    private static string GetLauncherVersion()
    {
        // Empty string when the current version is not available.
        return LauncherUpdateChecker.GetCurrentVersion()?.ToString() ?? string.Empty;
    }
}
