using Octopus.Core.Features.Insights.Data;

namespace Octopus.Core.Features.Insights.Bff.Project.MeanTimeToRecovery;

static class GetInsightsForProjectBffResponseMeanTimeToRecoveryFactory
{
    const int DefaultListLength = 10;

    /// <summary>
    /// Both lists are drawn from the same visible deployments, so one failure can appear in both.
    /// </summary>
    public static GetInsightsForProjectBffResponseMeanTimeToRecovery Create(InsightsDataPond pond)
    {
        return new GetInsightsForProjectBffResponseMeanTimeToRecovery(
            new InsightsTrendCalculatorBuilder(pond)
                .AggregateBy(InsightsAggregator.GetMeanTimeToRecovery)
                .Overall(),
            GetLongestTimeToRecovery(pond),
            GetLargestNumberOfDeploymentsUntilRecovery(pond)
        );
    }

    static IReadOnlyList<GetInsightsForProjectBffResponseMeanTimeToRecovery.Deployment> GetLongestTimeToRecovery(InsightsDataPond pond)
    {
        // Order then Take keeps the ten with the longest recovery; entries with equal durations
        // carry no tiebreak here.
        return pond.AllDeploymentsInTimePeriodTheUserCanSee
            .Where(d => d.TimeToRecovery.HasValue) // We want to see what the longest time to recovery is, so any failed deployments without a recovery should not appear in this list
            .OrderByDescending(d => d.TimeToRecovery)
            .Select(d => MapToDeployment(pond, d))
            .Take(DefaultListLength)
            .ToArray();
    }
    
    static IReadOnlyList<GetInsightsForProjectBffResponseMeanTimeToRecovery.Deployment> GetLargestNumberOfDeploymentsUntilRecovery(InsightsDataPond pond)
    {
        // A failure fixed quickly but only after many deployments can miss the duration list, so
        // it is ranked separately here.
        return pond.AllDeploymentsInTimePeriodTheUserCanSee
            .Where(d => d.DeploymentsUntilRecovery.HasValue) // We want to see what the largest number of deployments until recovery is (and if they are lowest yet highly frequent they may not get into the above chart), so any failed deployments without a recovery should not appear in this list
            .OrderByDescending(d => d.DeploymentsUntilRecovery).ThenByDescending(x => x.CompletedTime) // Prefer more recent deployments if there's a tie
            .Select(d => MapToDeployment(pond, d))
            .Take(DefaultListLength)
            .ToArray();
    }

    /// <summary>
    /// TenantName is looked up through the documents the user can see, and the recovered-from
    /// version is null when the metric has none.
    /// </summary>
    static GetInsightsForProjectBffResponseMeanTimeToRecovery.Deployment MapToDeployment(InsightsDataPond pond, InsightsDeploymentWithMetrics d)
    {
        return new GetInsightsForProjectBffResponseMeanTimeToRecovery.Deployment(
            d.Id,
            d.ReleaseId,
            d.ReleaseVersion.OriginalString,
            d.TenantId,
            pond.DocumentsTheUserCanSee.GetNameIfNotNull(d.TenantId),
            d.CompletedTime,
            d.DeploymentsUntilRecovery,
            d.TimeToRecovery,
            d.RecoveredFromFailedReleaseVersion?.OriginalString
        );
    }
}
