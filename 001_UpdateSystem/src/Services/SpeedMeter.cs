/*
 * Estimates transfer speed from a queue of (timestamp, running total) samples that Add records
 * under a lock. The rate is the growth of the running total since the oldest kept sample, divided
 * by the elapsed time. The result is stored in a field that BytesPerSecond reads with Interlocked,
 * without taking the lock.
 */
using System.Diagnostics;

namespace UpdateSystem.Services;

/// <summary>
/// 基于最近一段滑动窗口（默认约 3 秒）计算瞬时速度。
///
/// 这里保存的是 (时间, 累计字节) 样本队列，BytesPerSecond 由"当前累计字节数 − 约 3 秒前的累计字节数"
/// 除以对应时间跨度得到；任何一次写入或 Reset 之后该值都立刻更新，读取方只拿快照，绝不被旧值阻塞。
/// </summary>
public sealed class SpeedMeter
{
    private readonly int _maxSamples;
    private readonly long _windowTicks;

    private readonly object _sync = new();
    private readonly Queue<(long Time, long Cumulative)> _samples = new();
    private long _cumulativeBytes;
    private long _bytesPerSecond;

    public SpeedMeter(int maxSamples = 512, TimeSpan? window = null)
    {
        // A rate needs at least two samples, so smaller limits are raised to 2.
        _maxSamples = Math.Max(2, maxSamples);
        // The window is kept in Stopwatch ticks so it compares directly with GetTimestamp
        // differences; at a frequency of 10,000,000, three seconds is 30,000,000 ticks.
        _windowTicks = (long)((window ?? TimeSpan.FromSeconds(3)).TotalSeconds * Stopwatch.Frequency);
    }

    /// <summary>当前瞬时速度（字节/秒）</summary>
    public long BytesPerSecond => Interlocked.Read(ref _bytesPerSecond);

    public void Add(long deltaBytes)
    {
        // Zero or negative deltas are ignored, so the rate only changes when bytes arrive and does
        // not fall to zero while idle.
        if (deltaBytes <= 0)
            return;

        lock (_sync)
        {
            _cumulativeBytes += deltaBytes;

            long now = Stopwatch.GetTimestamp();
            _samples.Enqueue((now, _cumulativeBytes));

            // 只保留窗口内的样本，但至少留下上一次写入的样本，写入间隔超过窗口时速度也能更新；
            // 队列超长时丢最旧的，防止极小吞吐下无限增长
            while (_samples.Count > _maxSamples || (_samples.Count > 2 && now - _samples.Peek().Time > _windowTicks))
                _samples.Dequeue();

            if (_samples.Count >= 2)
            {
                var oldest = _samples.Peek();
                double seconds = (double)(now - oldest.Time) / Stopwatch.Frequency;
                // Example: if the oldest sample is 2 seconds old with a total of 1,000,000 and the
                // current total is 7,000,000, the rate is 3,000,000 bytes per second. A zero span
                // keeps the previous rate.
                if (seconds > 0)
                {
                    long increment = _cumulativeBytes - oldest.Cumulative;
                    Interlocked.Exchange(ref _bytesPerSecond, (long)(increment / seconds));
                }
            }
        }
    }

    /// <summary>清空窗口与累计；速度立刻回到 0</summary>
    public void Reset()
    {
        lock (_sync)
        {
            _samples.Clear();
            _cumulativeBytes = 0;
            Interlocked.Exchange(ref _bytesPerSecond, 0);
        }
    }
}
