/*
 * Builds consecutive day, week or month intervals that cover a time range back from today in the
 * given zone. The start is today moved back by the range, then snapped to the start of its day,
 * week or month. Intervals are added until one would start after today, so the last one contains
 * today and may end in the future. Bounds are midnight in the zone converted to instants, so
 * adjacent intervals share an edge.
 */
using System;
using System.Collections.Generic;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;

namespace Octopus.Core.Features.Insights.Data;

internal class InsightsIntervalFactory
{
    readonly IClock clock;

    public InsightsIntervalFactory(IClock clock)
    {
        this.clock = clock;
    }

    public IReadOnlyList<InsightsInterval> GetIntervals(InsightsGranularity granularity, InsightsTimeRange timeRange, DateTimeZone zone)
    {
        // Both local functions throw ArgumentOutOfRangeException for a granularity they do not
        // handle.
        LocalDate GetIntervalFor(LocalDate date)
        {
            return granularity
                switch
                {
                    InsightsGranularity.Daily => date,
                    InsightsGranularity.Weekly => date.StartOfWeek(),
                    InsightsGranularity.Monthly => date.StartOfMonth(),
                    _ => throw new ArgumentOutOfRangeException(nameof(granularity), granularity, null)
                };
        }

        LocalDate GetNextInterval(LocalDate interval)
        {
            return granularity
                switch
                {
                    InsightsGranularity.Daily => interval.PlusDays(1),
                    InsightsGranularity.Weekly => interval.PlusWeeks(1),
                    InsightsGranularity.Monthly => interval.PlusMonths(1),
                    _ => throw new ArgumentOutOfRangeException(nameof(granularity), granularity, null)
                };
        }

        var today = clock.Today(zone);
        // For example, if today is the 15th and the request is Monthly with LastQuarter, the range
        // goes back three months to the 15th and snaps to the 1st. That gives four intervals, the
        // last being the current month.
        var startDate = GetIntervalFor(timeRange switch
        {
            InsightsTimeRange.LastMonth => today.PlusMonths(-1),
            InsightsTimeRange.LastQuarter => today.PlusMonths(-3),
            InsightsTimeRange.LastYear => today.PlusYears(-1),
            _ => throw new ArgumentOutOfRangeException(nameof(timeRange), timeRange, null)
        });

        var results = new List<InsightsInterval>();

        var iterationLocalDate = startDate;
        // The comparison uses <= so that the interval holding today is included.
        while (iterationLocalDate <= today)
        {
            var nextIteration = GetNextInterval(iterationLocalDate);
            results.Add(new InsightsInterval(
                iterationLocalDate,
                iterationLocalDate.AtStartOfDayInZone(zone).ToInstant(),
                nextIteration.AtStartOfDayInZone(zone).ToInstant()));

            iterationLocalDate = GetNextInterval(iterationLocalDate);
        }

        return results;
    }
}
