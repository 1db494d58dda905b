/*
 * Holds the pause state and rate limit shared by every download that calls ThrottleAsync. Pause
 * and Resume flip _paused under _gate and replace or complete a TaskCompletionSource that paused
 * callers await. ThrottleAsync waits on that signal first, then draws from a token bucket refilled
 * at BytesPerSecond, sleeping at most one second at a time until enough tokens exist. The bucket
 * state is shared, so concurrent callers split one limit.
 */
using System.Diagnostics;

namespace UpdateSystem.Services;

/// <summary>
/// 下载过程的可控状态：暂停/继续 + 全局限速。
///
/// ThrottleAsync 是网络流在读完一批字节后的统一入口：先阻塞至未暂停，再按 BytesPerSecond
/// 消耗令牌桶配额。暂停信号是 TaskCompletionSource：Pause 时安装一个未完成的信源，
/// Resume 时 TrySetResult 一次性放行全部等待者，没有 busy-wait。
/// </summary>
public sealed class TransferControl
{
    private readonly object _gate = new();
    private volatile bool _paused;
    /// <summary>
    /// Starts uncompleted. Pause only replaces it once it has completed, so all waiters in one
    /// pause period await the same task until Resume completes it.
    /// </summary>
    private TaskCompletionSource<bool> _resumeSignal = NewSignal();

    /// <summary>全局下载限速（字节/秒），&lt;=0 不限速。可在下载中途随时调整，下一片起生效。</summary>
    private long _bytesPerSecond;

    private readonly object _throttleLock = new();
    private double _availableTokens;
    private long _lastRefillTimestamp;

    public long BytesPerSecond
    {
        get => Interlocked.Read(ref _bytesPerSecond);
        // Negative values are stored as 0, which turns limiting off.
        set => Interlocked.Exchange(ref _bytesPerSecond, Math.Max(0, value));
    }

    public bool IsPaused => _paused;

    public void Pause()
    {
        lock (_gate)
        {
            if (_paused) return;
            _paused = true;
            if (_resumeSignal.Task.IsCompleted)
                _resumeSignal = NewSignal();
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (!_paused) return;
            _paused = false;
            _resumeSignal.TrySetResult(true);
        }
    }

    /// <summary>读完一批网络字节后调用：先等待至未暂停，再按限速补充令牌并在未达配额时短暂等待</summary>
    public async ValueTask ThrottleAsync(int byteCount, CancellationToken cancellationToken)
    {
        await WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);

        // The limit is read once per call, so a change made while this call is waiting applies
        // from the next batch.
        long limitBytesPerSecond = BytesPerSecond;
        if (limitBytesPerSecond <= 0 || byteCount <= 0)
            return;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            double deficitSeconds;
            lock (_throttleLock)
            {
                long now = Stopwatch.GetTimestamp();
                // The first call starts the clock at the current time, so the bucket begins empty
                // instead of with a backlog of tokens.
                if (_lastRefillTimestamp == 0)
                    _lastRefillTimestamp = now;

                double refillSeconds = (double)(now - _lastRefillTimestamp) / Stopwatch.Frequency;
                _lastRefillTimestamp = now;

                // Capacity is at least byteCount, so a batch larger than one second's quota can
                // still be admitted rather than waiting forever. Otherwise the bucket holds at
                // most one second of tokens.
                double capacity = Math.Max(limitBytesPerSecond, (double)byteCount);
                _availableTokens = Math.Min(capacity, _availableTokens + refillSeconds * limitBytesPerSecond);

                if (_availableTokens >= byteCount)
                {
                    _availableTokens -= byteCount;
                    break;
                }

                // Example: with a limit of 1,000,000 B/s, 200,000 tokens available and a
                // 500,000-byte batch, the deficit is 0.3 s. The loop sleeps 0.3 s, then refills
                // and checks again.
                deficitSeconds = (byteCount - _availableTokens) / limitBytesPerSecond;
            }

            // 单次等待不超过 1 秒，之后重新补充令牌并结算。
            var wait = TimeSpan.FromSeconds(Math.Min(deficitSeconds, 1.0));
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask WaitWhilePausedAsync(CancellationToken cancellationToken)
    {
        // The flag is checked again after each wake, because Pause may be called again before this
        // task resumes.
        while (_paused)
        {
            Task waitTask;
            lock (_gate)
            {
                if (!_paused) return;
                waitTask = _resumeSignal.Task;
            }
            await waitTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    // 信源永不因取消而完成，等待者面对取消由调用方的 CancellationToken 终结。
    private static TaskCompletionSource<bool> NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
