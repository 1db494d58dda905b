using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace UpdateSystem.Services;

/// <summary>
/// 网络故障分类与重试：超时、连接失败与 408/429/5xx 视为瞬时故障，下载在此类故障上做少量重试。
/// </summary>
public static class HttpRetryPolicy
{
    /// <summary>首次尝试加重试的总次数。</summary>
    private const int MaxAttempts = 3;

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    public static bool IsTransient(Exception exception)
    {
        return exception switch
        {
            TimeoutException => true,
            // HttpClient reports its own timeout as a cancellation with a TimeoutException inside.
            OperationCanceledException { InnerException: TimeoutException } => true,
            HttpIOException or SocketException => true,
            HttpRequestException { StatusCode: null } => true,
            HttpRequestException { StatusCode: { } status } =>
                status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500,
            // A connection dropped while a body is read surfaces as an IOException over the socket error.
            IOException { InnerException: IOException or SocketException } => true,
            _ => false
        };
    }

    /// <summary>执行操作；瞬时故障时等待片刻后重试，第 MaxAttempts 次失败或非瞬时故障直接抛出。</summary>
    public static async Task<T> ExecuteAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await operation().ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < MaxAttempts && !cancellationToken.IsCancellationRequested && IsTransient(ex))
            {
                // The wait grows with each attempt: 1 s, then 2 s.
                await Task.Delay(RetryDelay * attempt, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
