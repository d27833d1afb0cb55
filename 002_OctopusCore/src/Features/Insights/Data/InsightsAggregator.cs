using System.Collections.Generic;
using System.Linq;
using NodaTime;
using Octopus.Core.Features.Insights.Calculators;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Insights.Data;

/// <summary>
/// Runs a specified computation across some specified data, then returns a single result.
/// In contrast, <see cref="InsightsDataConsolidator"/> may produce multiple results,
/// one for each data point, then save them all to a database.
/// </summary>
internal class InsightsAggregator
{
    /// <summary>
    /// Counts only deployments whose task ended in Success, so failed, cancelled or still running
    /// tasks add nothing to frequency.
    /// </summary>
    public static int GetDeploymentFrequency(IEnumerable<InsightsDeploymentWithMetrics> deployments)
    {
        return deployments.Count(d => d.TaskState == ServerTaskState.Success);
    }

    /// <summary>
    /// See https://linearb.io/blog/dora-metrics-complete-guide#2-lead-time-for-changes.
    /// </summary>
    /// <remarks>
    /// Lead time is measured as the sum of the lead time of individual deployments and the lead time of undeployed releases. Lead time for a release
    /// starts when the release is assembled (i.e. packages are compiled and the release is made).
    /// Deployed releases have a lead time starting from assembly and ending with the last attempt to deploy that release.
    ///
    /// Once all releases are deployed in a space, any new changes will not contribute to the average duration until a new release is created.
    /// Since there are no releases at this off-peak time, usually nights and weekends, the average lead time will drop.
    ///
    /// This might make lead time appear misleadingly low if no new changes are being deployed. In extreme cases, if the last release
    /// of a project is carelessly deleted, lead time for that project might even become zero.
    /// </remarks>
    public static InsightsDataSeriesResource.Metric<Duration>? GetLeadTimeAverages(InsightsInterval interval,
        IReadOnlyCollection<InsightsDeploymentWithMetrics> allDeployments,
        IReadOnlyList<InsightsRelease> lowestUndeployedReleaseForEachStream)
    {
        //Durations for releases without deployments (lead time is always assembled => now())
        var releaseDurations = lowestUndeployedReleaseForEachStream.Where(release => release.Assembled < interval.End)
            .Select(release => interval.End - release.Assembled);

        //Durations for release with deployments (these will be completed deployments, or the release didn't make it out of scope)
        var deploymentDurations = allDeployments
            .Where(d => d.LeadTime != null)
            .Where(d => d.CompletedTime >= interval.Start)
            .Select(d => new { d, leadTimeStartedAccumulatingAt = d.CompletedTime - d.LeadTime!.Value })
            .Where(a => a.leadTimeStartedAccumulatingAt < interval.End) //i.e. the lead time has at least one micro-second that happened within the interval
            .Select(a =>
            {
                // A deployment that completed at or after the interval end is clipped, so only the
                // part of its lead time inside the interval counts. Example: end 12:00, lead time
                // began 09:00, completed 14:00 gives 3 hours, not the full 5.
                if (a.d.CompletedTime >= interval.End)
                {
                    //If it hasn't finished, the lead time is from start to now()
                    return interval.End - a.leadTimeStartedAccumulatingAt;
                }

                // Completed inside the interval, so the full recorded lead time counts even if it
                // began before the interval start.
                return a.d.LeadTime!.Value;
            });

        // Deployed and undeployed durations are pooled into one series; with neither present the
        // result is null rather than zero.
        return GetAverages(deploymentDurations.Concat(releaseDurations).ToArray());
    }

    public static Duration? GetLeadTime(IEnumerable<InsightsDeploymentWithMetrics> deployments)
    {
        // Deployments with no lead time are left out of the mean instead of counting as zero; null
        // when none have one.
        return GetMean(deployments.Where(d => d.LeadTime != null).Select(d => d.LeadTime!.Value).ToArray());
    }

    public static InsightsDataSeriesResource.Metric<Duration>? GetTimeSincePreviousSuccessfulDeploymentAverages(
        IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        // Only deployments with a previous successful deployment to measure from are included.
        return GetAverages(deployments
            .Where(d => d.TimeSincePreviouslySuccessfulDeployment != null)
            .Select(d => d.TimeSincePreviouslySuccessfulDeployment!.Value)
            .ToList());
    }

    public static Duration? GetMeanTimeToRecovery(IEnumerable<InsightsDeploymentWithMetrics> deployments)
    {
        return GetMean(deployments.Where(d => d.TimeToRecovery != null).Select(d => d.TimeToRecovery!.Value).ToArray());
    }

    public static InsightsDataSeriesResource.Metric<Duration>? GetMeanTimeToRecoveryAverages(IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        return GetAverages(deployments
            .Where(d => d.TimeToRecovery != null)
            .Select(d => d.TimeToRecovery!.Value)
            .ToList());
    }

    public static InsightsDataSeriesResource.Metric<double>? GetDeploymentsUntilRecoveryAverages(IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        return GetAverages(deployments
            .Where(d => d.DeploymentsUntilRecovery != null)
            .Select(d => d.DeploymentsUntilRecovery!.Value)
            .ToList());
    }

    /// <summary>
    /// Every deployment is included regardless of outcome, because queue time is taken whatever the
    /// result.
    /// </summary>
    public static InsightsDataSeriesResource.Metric<Duration>? GetDeploymentQueuedDurationAverages(IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        return GetAverages(deployments
            .Select(d => d.QueuedDuration)
            .ToList());
    }

    /// <summary>
    /// Run durations come only from successful deployments, so a failed run that stops early does
    /// not pull the figures down.
    /// </summary>
    public static InsightsDataSeriesResource.Metric<Duration>? GetSuccessfulDeploymentDurationAverages(IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        return GetAverages(deployments
            .Where(d => d.TaskState == ServerTaskState.Success)
            .Select(d => d.RunDuration)
            .ToList());
    }

    public static double? GetChangeFailureRate(IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        return GetChangeFailureRateMetric(deployments).Rate;
    }

    public static InsightsFailureRateMetricResource GetChangeFailureRateMetric(IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        // The three counts are taken independently; a deployment in neither success bucket and not
        // Failed counts in none, so it affects neither the numerator nor the denominator of the
        // rate.
        var successWithoutGuidedFailureCount = deployments.Count(d => d.WasSuccessWithoutGuidedFailure);
        var failedCount = deployments.Count(d => d.TaskState == ServerTaskState.Failed);
        var successWithGuidedFailureCount = deployments.Count(d => d.WasSuccessWithGuidedFailure);

        return new InsightsFailureRateMetricResource(successWithoutGuidedFailureCount, failedCount, successWithGuidedFailureCount);
    }

    /// <summary>
    /// An empty list returns null, because Mean, Min and Max have no value for zero items.
    /// </summary>
    public static InsightsDataSeriesResource.Metric<Duration>? GetAverages(IReadOnlyList<Duration> durations)
    {
        return durations.Count == 0
            ? null
            : new InsightsDataSeriesResource.Metric<Duration>(durations.Count,
                durations.Mean(),
                durations.Median(),
                durations.Min(),
                durations.Max(),
                durations.Percentile(0.95));
    }

    /// <summary>
    /// Integer counts are widened to double for the percentile, so a 95th percentile can fall
    /// between two whole counts.
    /// </summary>
    public static InsightsDataSeriesResource.Metric<double>? GetAverages(IReadOnlyList<int> values)
    {
        return values.Count == 0
            ? null
            : new InsightsDataSeriesResource.Metric<double>(values.Count,
                values.Mean(),
                values.Median(),
                values.Min(),
                values.Max(),
                values.Select(v => (double)v).Percentile(0.95));
    }

    public static Duration? GetMean(IReadOnlyList<Duration> values)
    {
        // Null for an empty list rather than a zero Duration, so callers can tell "no data" apart
        // from an average of zero.
        return values.Count == 0 ? null : values.Mean();
    }
}
