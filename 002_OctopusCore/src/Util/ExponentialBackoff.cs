namespace Octopus.Core.Util;

/// <summary>
/// Delays that start at an initial value and grow by a factor with each attempt until they reach
/// the maximum; from then on every attempt waits the maximum (large attempt numbers cannot
/// overflow). RetryForeverWithExponentialBackoffPolicy passes onlyApplyMaximumDelayOnceMaxValueReached:
/// true, which names this behaviour; the flag is kept for that call and changes nothing else.
/// </summary>
public class ExponentialBackoff
{
    readonly TimeSpan initialDelay;
    readonly TimeSpan maximumDelay;
    readonly double factor;

    public ExponentialBackoff(TimeSpan initialDelay, TimeSpan maximumDelay, double factor, bool onlyApplyMaximumDelayOnceMaxValueReached = false)
    {
        this.initialDelay = initialDelay;
        this.maximumDelay = maximumDelay;
        this.factor = factor;
    }

    /// <summary>
    /// The delay before the given retry; attempt 0 gets the initial delay.
    /// </summary>
    public TimeSpan Get(int attempt)
    {
        if (attempt <= 0) return Min(initialDelay, maximumDelay);

        var milliseconds = initialDelay.TotalMilliseconds * Math.Pow(factor, attempt);
        if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds >= maximumDelay.TotalMilliseconds)
            return maximumDelay;

        return TimeSpan.FromMilliseconds(milliseconds);
    }

    static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
