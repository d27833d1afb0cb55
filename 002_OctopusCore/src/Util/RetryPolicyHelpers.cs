using Polly;
using Serilog;

namespace Octopus.Core.Util;

/// <summary>
/// Delay and logging pieces shared by the retry policies: the delay providers take the retry
/// attempt number (1 for the first retry) and the log action reports each failed attempt.
/// </summary>
public static class RetryPolicyHelpers
{
    static readonly ExponentialBackoff DefaultBackoff = new(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(10), 2);

    /// <summary>
    /// 200ms before the first retry, doubling with each further retry, at most 10s.
    /// </summary>
    public static TimeSpan DefaultExponentialBackoffDelay(int retryAttempt) => DefaultBackoff.Get(retryAttempt - 1);

    /// <summary>
    /// The given delays in order, one per retry; retries past the end keep the last delay.
    /// </summary>
    public static Func<int, TimeSpan> CreateExponentialBackoffDelay(params TimeSpan[] delays)
    {
        if (delays.Length == 0) throw new ArgumentException("At least one delay is required.", nameof(delays));
        return retryAttempt => delays[Math.Clamp(retryAttempt - 1, 0, delays.Length - 1)];
    }

    public static Action<Exception, TimeSpan, int, Context> LogRetry(ILogger logger, string operation)
        => (exception, delay, retryAttempt, _) =>
            logger.Warning(exception, "{Operation} failed on attempt {RetryAttempt}. Trying again after {Delay}...", operation, retryAttempt, delay);
}
