/*
 * Builds trend sparklines from an insights data pond. The streams the user can see are grouped by
 * a caller-supplied key, and each group's deployments are flattened into one sparkline. A
 * sparkline compares an aggregate over the last four weeks against the four weeks before and also
 * holds eight weekly aggregates. The caller supplies how to key a stream, name a key, aggregate
 * deployments and turn the aggregate into a number, so one class can serve several metrics. The
 * pair method then picks the strongest rising and falling trends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Features.Insights.Data;

namespace Octopus.Core.Features.Insights.Bff;

class InsightsTrendCalculator<TId, TName, TValue>
{
    readonly InsightsDataPond pond;
    readonly Func<InsightsDeploymentStream, TId> keySelector;
    readonly Func<TId, TName> getName;
    readonly Func<IReadOnlyList<InsightsDeploymentWithMetrics>, TValue> aggregator;
    readonly Func<TValue, double?> getAsDouble;
    
    public InsightsTrendCalculator(
        InsightsDataPond pond,
        Func<InsightsDeploymentStream, TId> keySelector,
        Func<TId, TName> getName,
        Func<IReadOnlyList<InsightsDeploymentWithMetrics>, TValue> aggregator,
        Func<TValue, double?> getAsDouble)
    {
        this.pond = pond;
        this.keySelector = keySelector;
        this.getName = getName;
        this.aggregator = aggregator;
        this.getAsDouble = getAsDouble;
    }
    
    public InsightsSparklinePairResource<TId, TName, TValue>? GetSparklinePairTheUserCanSeeIfMultiple(int take)
    {
        var sparklines = GetSparklines();

        // Fewer than two keyed groups gives null rather than an empty pair.
        if (sparklines.Count < 2)
            return null;
        
        // Largest ratios come first, so the biggest increases lead; take limits each side on its
        // own, so up to 2 × take sparklines can come back.
        var upChanging = sparklines.Where(s => s.Direction == InsightsTrendDirection.Up)
            .OrderByDescending(s => s.Ratio)
            .Take(take)
            .ToArray();
        
        // Ascending order puts the steepest drops first, e.g. 0.5 before 0.9.
        var downChanging = sparklines.Where(s => s.Direction == InsightsTrendDirection.Down)
            .OrderBy(s => s.Ratio)
            .Take(take)
            .ToArray();
        
        return new InsightsSparklinePairResource<TId, TName, TValue>(upChanging, downChanging);
    }

    public IReadOnlyList<InsightsSparklineResource<TId, TName, TValue>> GetSparklines()
    {
        // Streams that share a key are merged into one sparkline, and streams whose key is null
        // are dropped.
        return pond.AllStreamsTheUserCanSee
            .GroupBy(keySelector, s => s.Deployments)
            .Where(g => g.Key is not null)
            .Select(g => CreateSparkline(g.Key!, g.SelectMany(d => d).ToArray()))
            .ToArray();
    }
    
    InsightsSparklineResource<TId, TName, TValue> CreateSparkline(TId id, IReadOnlyList<InsightsDeploymentWithMetrics> deployments)
    {
        var dayZero = pond.Now;
        var fourWeeksAgo = dayZero.Minus(Duration.FromDays(4 * 7));
        var eightWeeksAgo = dayZero.Minus(Duration.FromDays(8 * 7));

        // Past is [now − 56 days, now − 28 days); present has no upper bound, so it also takes
        // deployments completed after now.
        var past = deployments.Where(d => d.CompletedTime >= eightWeeksAgo && d.CompletedTime < fourWeeksAgo).ToArray();
        var present = deployments.Where(d => d.CompletedTime >= fourWeeksAgo).ToArray();
        var weeks = GroupByWeekForTheLast8Weeks(pond.Now, deployments).Select(aggregator).ToArray();

        var pastValue = aggregator(past);
        var presentValue = aggregator(present);

        double? ratio = null;

        // A ratio is only computed when both aggregates are non-null and each window has at least
        // 10 successful deployments without guided failure; otherwise the ratio stays null and the
        // direction becomes None.
        var mustHaveAtLeastSomeSuccessfulDeploymentsInTheTimeRanges = pastValue is not null && presentValue is not null && past.Count(d => d.WasSuccessWithoutGuidedFailure) >= 10 && present.Count(d => d.WasSuccessWithoutGuidedFailure) >= 10;

        if (mustHaveAtLeastSomeSuccessfulDeploymentsInTheTimeRanges)
        {
            // If getAsDouble returns null for either value, the ratio is null; a non-zero present
            // over a zero past gives infinity, which lands in Up.
            ratio = getAsDouble(presentValue!) / getAsDouble(pastValue!);

            // 0 / 0 gives NaN, which is mapped to 0, so it falls into Down.
            if (double.IsNaN(ratio.GetValueOrDefault()))
                ratio = 0;
        }

        // Ratios from 0.95 to 1.05 inclusive are Steady; e.g. 1.2 is Up and 0.9 is Down.
        var direction = ratio switch
        {
            < 0.95 => InsightsTrendDirection.Down,
            > 1.05 => InsightsTrendDirection.Up,
            null => InsightsTrendDirection.None,
            _ => InsightsTrendDirection.Steady
        };

        return new InsightsSparklineResource<TId, TName, TValue>(id, getName(id), direction, ratio, pastValue, presentValue, weeks);
    }
    
    /// <summary>
    /// Returns exactly eight buckets, oldest first (week 7 down to week 0), with an empty array for
    /// weeks that have no deployments. Week n is floor(days before now / 7), so a deployment 10
    /// days ago goes to week 1. One exactly 56 days old (key 8) or completed after now (key −1)
    /// falls outside 0–7 and is dropped.
    /// </summary>
    static IReadOnlyList<IReadOnlyList<InsightsDeploymentWithMetrics>> GroupByWeekForTheLast8Weeks(Instant now, IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        var start = now.Minus(Duration.FromDays(8 * 7));

        var byWeekLookup = deployments
            .Where(d => d.CompletedTime >= start)
            .GroupBy(deployment => (int)Math.Floor((now - deployment.CompletedTime).TotalDays / 7))
            .ToDictionary(g => g.Key, g => g.ToArray());

        return Enumerable.Range(0, 8)
            .Reverse()
            .Select(n => byWeekLookup.TryGetValue(n, out var deploymentsForWeek) ? deploymentsForWeek : Array.Empty<InsightsDeploymentWithMetrics>())
            .ToArray();
    }    
}
