/*
 * Sits between a transfer's byte stream and its progress callbacks. Network reads go through
 * OnBytesAsync, which throttles through the optional TransferControl and then adds to a running
 * total. Bytes already on disk are reported through CreditExistingBytes. Both paths share
 * _accountedBytes under one lock, so a credit reports only the part above what has already been
 * counted.
 */
namespace UpdateSystem.Services;

/// <summary>
/// 下载上下文：配速 + 进度记账的桥梁。
/// 客户端在网络读取、本地库命中两条路径上都挂它：配额取自 TransferControl.BytesPerSecond，
/// 进度以"本次 Apply 开始前磁盘上已有的字节"为基线——已存在的资源会被 CreditExistingBytes
/// 一次性计入进度，再也不需要靠 File.Length 这类 I/O 去轮询它。
/// 进度基线封在这里，调用方（HttpDownloader / ContentRepository.ApplyAsync）只需正常地传它。
/// </summary>
public sealed class DownloadContext
{
    private readonly TransferControl? _control;
    private readonly Action<long>? _onNewBytes;
    private readonly Action<long>? _onCreditedBytes;

    /// <summary>
    /// Bytes counted toward progress so far, from either path; CreditExistingBytes compares against
    /// it to avoid counting the same bytes twice.
    /// </summary>
    private long _accountedBytes;
    private readonly object _progressLock = new();

    public DownloadContext(TransferControl? control, Action<long>? onNewBytes, Action<long>? onCreditedBytes)
    {
        _control = control;
        _onNewBytes = onNewBytes;
        _onCreditedBytes = onCreditedBytes;
    }

    /// <summary>
    /// 把"下载目标当前已有字节数"记入进度，使其出现在 BytesCompleted 中。
    /// 全片命中（SHA 已存在）与分片/差分临时文件的续传片段，都由调用方在此处告知——
    /// 从这一刻起它们不会再被流式下载重复计数。
    /// </summary>
    public void CreditExistingBytes(long byteCount)
    {
        if (byteCount <= 0) return;

        long credited = 0;
        lock (_progressLock)
        {
            // Example: after 300 streamed bytes, crediting 1000 reports 700 and raises the total
            // to 1000. Crediting 800 afterwards reports nothing.
            if (byteCount > _accountedBytes)
            {
                credited = byteCount - _accountedBytes;
                _accountedBytes = byteCount;
            }
        }

        if (credited > 0)
            _onCreditedBytes?.Invoke(credited);
    }

    /// <summary>网络流每读出一批字节后调用：先按当前配额节流，再计入进度。</summary>
    public async ValueTask OnBytesAsync(int byteCount, CancellationToken cancellationToken)
    {
        // Throttling comes before counting, so a pause or a rate wait also delays the progress
        // callback for this batch.
        if (_control != null)
            await _control.ThrottleAsync(byteCount, cancellationToken).ConfigureAwait(false);

        lock (_progressLock)
            _accountedBytes += byteCount;

        _onNewBytes?.Invoke(byteCount);
    }
}
