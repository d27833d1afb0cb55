using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;

namespace Octopus.Core.Util;

/// <summary>
/// Mean, median and percentile of a set of values, as the insights averages use them. Every method
/// needs at least one value. The median of an even count is the mean of the middle two values, and a
/// percentile is interpolated between the two nearest ranks, so it can fall between two values.
/// </summary>
public static class StatisticsExtensionMethods
{
    public static double Mean(this IReadOnlyList<int> values)
        => values.Average();

    public static double Median(this IReadOnlyList<int> values)
        => values.Select(v => (double)v).Median();

    public static Duration Mean(this IReadOnlyList<Duration> values)
        => FromTicks(values.Average(v => (double)v.BclCompatibleTicks));

    public static Duration Median(this IReadOnlyList<Duration> values)
        => FromTicks(values.Select(v => (double)v.BclCompatibleTicks).Median());

    public static Duration Percentile(this IReadOnlyList<Duration> values, double percentile)
        => FromTicks(values.Select(v => (double)v.BclCompatibleTicks).Percentile(percentile));

    public static double Percentile(this IEnumerable<double> values, double percentile)
    {
        if (percentile < 0 || percentile > 1)
            throw new ArgumentOutOfRangeException(nameof(percentile), percentile, "A percentile is given as a fraction from 0 to 1.");

        var sorted = values.OrderBy(v => v).ToArray();
        if (sorted.Length == 0)
            throw new InvalidOperationException("A percentile needs at least one value.");

        var rank = percentile * (sorted.Length - 1);
        var lower = (int)Math.Floor(rank);
        var upper = (int)Math.Ceiling(rank);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower);
    }

    static double Median(this IEnumerable<double> values) => values.Percentile(0.5);

    static Duration FromTicks(double ticks) => Duration.FromTicks((long)Math.Round(ticks));
}
