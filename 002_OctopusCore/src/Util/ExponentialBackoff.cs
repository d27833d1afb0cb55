namespace Octopus.Core.Util;

/// <summary>
/// Delays that start at an initial value and grow by a factor with each attempt. With
/// onlyApplyMaximumDelayOnceMaxValueReached the growth runs freely until it reaches the maximum,
/// and from then on every attempt waits the maximum; without it, the maximum caps every delay
/// the same way but is only reached by the computed value, never by overflow.
/// </summary>
public class ExponentialBackoff
{
    readonly TimeSpan initialDelay;
    readonly TimeSpan maximumDelay;
    readonly double factor;
    readonly bool onlyApplyMaximumDelayOnceMaxValueReached;

    public ExponentialBackoff(TimeSpan initialDelay, TimeSpan maximumDelay, double factor, bool onlyApplyMaximumDelayOnceMaxValueReached = false)
    {
        this.initialDelay = initialDelay;
        this.maximumDelay = maximumDelay;
        this.factor = factor;
        this.onlyApplyMaximumDelayOnceMaxValueReached = onlyApplyMaximumDelayOnceMaxValueReached;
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

        var delay = TimeSpan.FromMilliseconds(milliseconds);
        return onlyApplyMaximumDelayOnceMaxValueReached ? delay : Min(delay, maximumDelay);
    }

    static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
