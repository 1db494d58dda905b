/*
 * Downloads a file to disk, resuming from the length already there when the server honors byte
 * ranges. StartDownloadAsync probes the remote size and skips the request when the local file
 * already has that length. Otherwise it asks for bytes from the local length onward and appends
 * them. An unknown size, or a reply other than 206, falls back to writing the whole file from
 * scratch. Progress and the outcome are raised as events. Pause, resume and cancel act on the
 * running loop through a shared pause flag and the current CancellationTokenSource.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Updater.Scripts.Log;

namespace Updater.Scripts
{
    /// <summary>
    /// 支持断点续传的下载器
    /// </summary>
    internal class ResumableDownloader : IDisposable
    {
        /// <summary>
        /// One client shared by every instance and not disposed here, so connections are reused
        /// across downloads. It follows redirects and allows each request up to 10 minutes.
        /// </summary>
        private static readonly HttpClient HttpClient;
        /// <summary>
        /// Replaced by each StartDownloadAsync call and null until the first start, so
        /// CancelDownload before that does nothing.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _isPaused;
        private bool _isDisposed;

        /// <summary>
        /// The arguments are bytes on disk so far, total bytes and a percent from 0 to 100. When
        /// the full download has no Content-Length, it reports the byte count as both totals with
        /// percent 0.
        /// </summary>
        public event Action<long, long, double>? ProgressChanged;

        /// <summary>
        /// Carries a success flag and a message. A cancellation reports the paused message when
        /// _isPaused is still set, as after Dispose during a pause.
        /// </summary>
        public event Action<bool, string>? DownloadCompleted;

        /// <summary>
        /// 开始或继续下载
        /// </summary>
        public async Task StartDownloadAsync(string downloadUrl, string savePath)
        {
            // Bad arguments are reported through DownloadCompleted, not thrown, and no token
            // source is created.
            if (string.IsNullOrEmpty(downloadUrl) || string.IsNullOrEmpty(savePath))
            {
                OnDownloadCompleted(false, "下载地址或保存路径不能为空");
                return;
            }

            // Clears a pause left over from an earlier run and creates a fresh token, so a pause
            // set before starting is discarded.
            _isPaused = false;
            _cts = new CancellationTokenSource();

            try
            {
                long downloadedSize = 0;
                if (File.Exists(savePath))
                {
                    var fileInfo = new FileInfo(savePath);
                    downloadedSize = fileInfo.Length;
                }

                // A cancellation or network error from the probe propagates to the catches below,
                // and the partial file is kept.
                var totalSize = await GetFileTotalSizeAsync(downloadUrl);
                // Both -1 (unknown) and 0 land here. A partial file cannot be checked against an
                // unknown size, so it is removed and the whole file fetched. A failed delete is
                // only logged because FileMode.Create truncates the file anyway.
                if (totalSize <= 0)
                {
                    if (File.Exists(savePath))
                    {
                        try
                        {
                            File.Delete(savePath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"删除旧下载文件失败，将继续尝试创建下载文件。Path={savePath}, Error={ex.Message}");
                        }
                    }

                    downloadedSize = 0;
                    await DownloadFullFileAsync(downloadUrl, savePath);
                    return;
                }

                // A file longer than the remote one is stale and is fetched again from the start.
                if (downloadedSize > totalSize)
                {
                    // Example: 6,000,000 bytes on disk against 5,000,000 remote gives offset 0.
                    // The next check then fails, Range asks for bytes=0-, and FileMode.Create
                    // truncates the old file.
                    downloadedSize = 0;
                }

                // An existing file as long as the remote size counts as complete and no request is
                // sent.
                if (downloadedSize >= totalSize)
                {
                    OnProgressChanged(totalSize, totalSize, 100);
                    OnDownloadCompleted(true, "文件已下载完成");
                    return;
                }

                var requestUrl = AddTimestampToUrl(downloadUrl);
                // Example: 1,048,576 of 4,194,304 bytes on disk sends Range bytes=1048576- and
                // expects a 206 carrying the remaining 3,145,728 bytes. The timestamp and no-cache
                // headers keep caches from answering.
                var request = new HttpRequestMessage(HttpMethod.Get, requestUrl)
                {
                    Headers =
                    {
                        { "Range", $"bytes={downloadedSize}-" },
                        { "Cache-Control", "no-cache, no-store, must-revalidate" },
                        { "Pragma", "no-cache" }
                    }
                };

                Logger.Info($"HTTP 请求: GET {requestUrl}, Range=bytes={downloadedSize}-");
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk rather than buffered in memory.
                var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                LogResponse(response);

                try
                {
                    // A 200 with the full body, or any other status, means the range was not
                    // honored. The reply is dropped, the offset reset to 0 and a plain GET sent.
                    // Only that second reply's status is checked.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        downloadedSize = 0;
                        response.Dispose();
                        requestUrl = AddTimestampToUrl(downloadUrl);
                        request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                        Logger.Info($"HTTP 请求: GET {requestUrl}, 原因=服务端未返回 206，改为完整下载");
                        response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                        LogResponse(response);
                        response.EnsureSuccessStatusCode();
                    }

                    await using var stream = await response.Content.ReadAsStreamAsync(_cts.Token);
                    // Appends after the existing bytes when resuming, otherwise creates or
                    // truncates the file. FileShare.None keeps other openers out while writing.
                    await using var fileStream = new FileStream(savePath, downloadedSize > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);

                    var buffer = new byte[8192];
                    // Counting starts at the resume offset so progress covers the whole file, not
                    // just this response.
                    long totalRead = downloadedSize;

                    while (true)
                    {
                        var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, _cts.Token);
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        // The pause is checked after a chunk is read and before it is written, so
                        // that chunk waits in the buffer while the connection stays open. The
                        // delay takes the token, so a cancel ends a pause at once.
                        while (_isPaused)
                        {
                            await Task.Delay(100, _cts.Token);
                        }

                        await fileStream.WriteAsync(buffer, 0, bytesRead, _cts.Token);
                        totalRead += bytesRead;

                        // Example: 3,145,728 of 4,194,304 bytes gives 75.
                        var progress = (double)totalRead / totalSize * 100;
                        OnProgressChanged(totalRead, totalSize, progress);
                    }

                    // The last report uses the probed total, not the counted bytes.
                    OnProgressChanged(totalSize, totalSize, 100);
                    OnDownloadCompleted(true, "下载完成");
                }
                finally
                {
                    response.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                // HttpClient also signals a request timeout as TaskCanceledException, which
                // derives from this type, so a timeout ends here too.
                OnDownloadCompleted(false, _isPaused ? "下载已暂停" : "下载已取消");
            }
            catch (Exception ex)
            {
                // Any other error, including HttpRequestException from the size probe, is logged
                // and reported. The partial file stays so a later start can resume.
                Logger.Error($"下载文件失败: {savePath}", ex);
                OnDownloadCompleted(false, $"下载失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Runs only when the remote size is unknown. It relies on _cts set by StartDownloadAsync
        /// and reports its own outcome, so the caller simply returns after it.
        /// </summary>
        private async Task DownloadFullFileAsync(string downloadUrl, string savePath)
        {
            try
            {
                var requestUrl = AddTimestampToUrl(downloadUrl);
                var request = new HttpRequestMessage(HttpMethod.Get, requestUrl)
                {
                    Headers =
                    {
                        { "Cache-Control", "no-cache, no-store, must-revalidate" },
                        { "Pragma", "no-cache" }
                    }
                };

                Logger.Info($"HTTP 请求: GET {requestUrl}, 模式=完整下载");
                var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cts!.Token);
                LogResponse(response);

                try
                {
                    response.EnsureSuccessStatusCode();

                    // Content-Length is null for chunked replies. Both null and 0 switch progress
                    // to the count-only form, and the final 100 percent report is skipped.
                    var totalSize = response.Content.Headers.ContentLength;
                    await using var stream = await response.Content.ReadAsStreamAsync(_cts.Token);
                    await using var fileStream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None);

                    var buffer = new byte[8192];
                    long totalRead = 0;

                    while (true)
                    {
                        var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, _cts.Token);
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        while (_isPaused)
                        {
                            await Task.Delay(100, _cts.Token);
                        }

                        await fileStream.WriteAsync(buffer, 0, bytesRead, _cts.Token);
                        totalRead += bytesRead;

                        if (totalSize.HasValue && totalSize.Value > 0)
                        {
                            var progress = (double)totalRead / totalSize.Value * 100;
                            OnProgressChanged(totalRead, totalSize.Value, progress);
                        }
                        else
                        {
                            OnProgressChanged(totalRead, totalRead, 0);
                        }
                    }

                    if (totalSize.HasValue && totalSize.Value > 0)
                    {
                        OnProgressChanged(totalSize.Value, totalSize.Value, 100);
                    }
                    OnDownloadCompleted(true, "下载完成");
                }
                finally
                {
                    response.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                OnDownloadCompleted(false, _isPaused ? "下载已暂停" : "下载已取消");
            }
            catch (Exception ex)
            {
                Logger.Error($"完整下载文件失败: {savePath}", ex);
                OnDownloadCompleted(false, $"下载失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Only sets the flag the read loops poll; the request and token are untouched, so the
        /// connection stays open while paused.
        /// </summary>
        public void PauseDownload()
        {
            _isPaused = true;
        }

        /// <summary>
        /// The loop notices within about 100 ms, its polling interval.
        /// </summary>
        public void ResumeDownload()
        {
            _isPaused = false;
        }

        /// <summary>
        /// Clears the pause flag before cancelling, so the completion message reads cancelled.
        /// </summary>
        public void CancelDownload()
        {
            _isPaused = false;
            _cts?.Cancel();
        }

        /// <summary>
        /// Tries HEAD first, then a one-byte range GET; returns -1 when neither yields a size. A
        /// cancel, or a network error on the GET, is thrown, so a partial file is not discarded.
        /// </summary>
        private async Task<long> GetFileTotalSizeAsync(string url)
        {
            try
            {
                var requestUrl = AddTimestampToUrl(url);
                var request = new HttpRequestMessage(HttpMethod.Head, requestUrl);
                Logger.Info($"HTTP 请求: HEAD {requestUrl}");
                using var response = await HttpClient.SendAsync(request, _cts?.Token ?? CancellationToken.None);
                LogResponse(response);
                // A HEAD that succeeds without a Content-Length falls through to the GET probe
                // rather than returning.
                if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength.HasValue)
                {
                    return response.Content.Headers.ContentLength.Value;
                }
            }
            catch (Exception ex) when (_cts?.IsCancellationRequested != true)
            {
                // The filter lets exceptions through once cancellation was requested, so a cancel
                // is not treated as a failed probe.
                Logger.Warn($"HEAD 请求失败，URL={url}, Error={ex.Message}");
            }

            try
            {
                var requestUrl = AddTimestampToUrl(url);
                var request = new HttpRequestMessage(HttpMethod.Get, requestUrl)
                {
                    Headers = { { "Range", "bytes=0-0" } }
                };

                Logger.Info($"HTTP 请求: GET {requestUrl}, Range=bytes=0-0");
                using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cts?.Token ?? CancellationToken.None);
                LogResponse(response);

                // Example: Content-Range bytes 0-0/4194304 splits on '/' into two parts and yields
                // 4194304. A total of * fails to parse and falls through to -1.
                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    if (response.Content.Headers.TryGetValues("Content-Range", out var contentRange))
                    {
                        var range = contentRange.FirstOrDefault();
                        if (!string.IsNullOrEmpty(range))
                        {
                            var parts = range.Split('/');
                            if (parts.Length == 2 && long.TryParse(parts[1], out var totalSize))
                            {
                                return totalSize;
                            }
                        }
                    }
                }
                else if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength.HasValue)
                {
                    // A server that ignores the range answers 200 with the full length in
                    // Content-Length.
                    return response.Content.Headers.ContentLength.Value;
                }
            }
            catch (Exception ex) when (_cts?.IsCancellationRequested != true && ex is not HttpRequestException)
            {
                // Only errors other than cancellation and HttpRequestException are swallowed here;
                // network errors on this GET reach StartDownloadAsync's catch.
                Logger.Warn($"文件大小探测请求失败，URL={url}, Error={ex.Message}");
            }

            // StartDownloadAsync treats this, like any size of 0 or less, as unknown.
            return -1;
        }

        private static void LogResponse(HttpResponseMessage response)
        {
            Logger.Info($"HTTP 响应: {(int)response.StatusCode} {response.StatusCode}, URL={response.RequestMessage?.RequestUri}");
        }

        private string AddTimestampToUrl(string url)
        {
            // Clock ticks make every request URL distinct; for example, a.zip?v=2 becomes
            // a.zip?v=2&_t=<ticks>.
            var timestamp = DateTime.Now.Ticks.ToString();
            return url + (url.Contains("?") ? "&" : "?") + "_t=" + timestamp;
        }

        private void OnProgressChanged(long downloaded, long total, double progress)
        {
            ProgressChanged?.Invoke(downloaded, total, progress);
        }

        private void OnDownloadCompleted(bool success, string message)
        {
            DownloadCompleted?.Invoke(success, message);
        }

        public void Dispose()
        {
            // Repeat calls return here and leave the disposed token source alone.
            if (_isDisposed)
            {
                return;
            }

            // Cancelling an active download makes it report a failure through DownloadCompleted.
            // The shared HttpClient stays open for other instances.
            _cts?.Cancel();
            _cts?.Dispose();
            _isDisposed = true;
        }

        static ResumableDownloader()
        {
            HttpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
        }
    }
}
