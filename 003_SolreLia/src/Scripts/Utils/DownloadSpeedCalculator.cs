/*
 * Estimates download speed in bytes per second from a series of cumulative byte counts. Callers
 * push totals through AddDataPoint and read AverageSpeed, and one lock guards both the sample
 * queue and the smoothed value, so feeding and reading can happen on different threads. Reset
 * returns the estimator to zero samples and zero speed.
 */
using System;
using System.Collections.Generic;

namespace SolreLia.Scripts.Utils
{
    internal sealed class DownloadSpeedCalculator
    {
        // Rolling-window based speed estimator.
        // Maintains up to _maxDataPoints recent samples, computes the window
        // speed as (latest bytes - oldest bytes) / elapsed seconds and smooths it
        // with a time-based exponential moving average.
        private readonly object _syncRoot = new();
        private readonly Queue<DownloadData> _dataQueue = new();
        /// <summary>
        /// Defaults are five samples and one second of smoothing. The constructors replace them
        /// only with positive values, so a zero or negative argument keeps the default.
        /// </summary>
        private readonly int _maxDataPoints = 5;
        private readonly int _smoothingTimeMs = 1000;

        public DownloadSpeedCalculator()
        {
        }

        public DownloadSpeedCalculator(int maxDataPoints)
        {
            if (maxDataPoints > 0)
                _maxDataPoints = maxDataPoints;
        }

        public DownloadSpeedCalculator(int maxDataPoints, int smoothingTimeMs)
        {
            if (maxDataPoints > 0)
                _maxDataPoints = maxDataPoints;
            if (smoothingTimeMs > 0)
                _smoothingTimeMs = smoothingTimeMs;
        }

        /// <summary>
        /// 获取当前平均速度（字节/秒）。
        /// </summary>
        public int AverageSpeed
        {
            get
            {
                lock (_syncRoot)
                    return _avgSpeed;
            }
        }


        /// <summary>
        /// Takes the running total downloaded so far, not the bytes since the last call. The oldest
        /// samples are dropped before enqueuing, so the queue never holds more than _maxDataPoints
        /// samples.
        /// </summary>
        public void AddDataPoint(long bytesDownloaded)
        {
            lock (_syncRoot)
            {
                while (_dataQueue.Count >= _maxDataPoints)
                    _dataQueue.Dequeue();
                _dataQueue.Enqueue(new DownloadData
                {
                    Timestamp = DateTimeOffset.UtcNow,
                    BytesDownloaded = bytesDownloaded
                });
                UpdateAverageSpeed();
            }
        }

        public void Reset()
        {
            lock (_syncRoot)
            {
                _dataQueue.Clear();
                _avgSpeed = 0;
            }
        }

        private int _avgSpeed;

        private void UpdateAverageSpeed()
        {
            // A single sample gives no interval, so the speed is 0.
            if (_dataQueue.Count < 2)
            {
                _avgSpeed = 0;
                return;
            }

            var arr = _dataQueue.ToArray();
            var first = arr[0];
            var last = arr[^1];

            // Elapsed between the last two data points (used for EMA time constant)
            double lastDeltaMs;
            if (arr.Length >= 2)
            {
                var prev = arr[^2];
                lastDeltaMs = (last.Timestamp - prev.Timestamp).TotalMilliseconds;
            }
            else
            {
                lastDeltaMs = (last.Timestamp - first.Timestamp).TotalMilliseconds;
            }

            var totalMs = (last.Timestamp - first.Timestamp).TotalMilliseconds;
            // If every sample has the same timestamp, the previous average is left unchanged
            // instead of dividing by zero.
            if (totalMs <= 0) return;

            long delta = last.BytesDownloaded - first.BytesDownloaded;
            // A total that stays the same or shrinks, for example after a restart without Reset,
            // forces the speed to 0 instead of smoothing toward a negative rate.
            if (delta <= 0)
            {
                _avgSpeed = 0;
                return;
            }

            // Example: the oldest sample is 0 bytes at t=0 and the newest is 2,000,000 bytes at
            // t=2000 ms, which gives 1,000,000 B/s.
            var rollingSpeed = (delta * 1000.0) / totalMs; // bytes/sec over window

            // Time-based EMA: α depends on elapsed time since last sample and chosen smoothing time
            // alpha = 1 - exp(-dt / tau)
            double dtMs = lastDeltaMs > 0 ? lastDeltaMs : totalMs; // fallback
            double tau = Math.Max(1.0, _smoothingTimeMs);
            double alpha = 1.0 - Math.Exp(-dtMs / tau);

            double prevEma = _avgSpeed;
            // Continuing the example, with a 500 ms gap since the previous sample and a 1000 ms
            // smoothing time, alpha is about 0.393. A previous average of 800,000 then becomes
            // about 0.393×1,000,000 + 0.607×800,000 ≈ 878,700 B/s.
            double ema = alpha * rollingSpeed + (1.0 - alpha) * prevEma;
            if (ema < 0) ema = 0;
            // The fractional part is truncated.
            _avgSpeed = (int)ema;
        }

        private struct DownloadData
        {
            public DateTimeOffset Timestamp;
            public long BytesDownloaded;
        }
    }
}
