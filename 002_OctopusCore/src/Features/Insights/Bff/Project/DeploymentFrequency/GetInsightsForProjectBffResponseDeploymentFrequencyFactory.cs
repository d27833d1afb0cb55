/*
 * Turns an insights data pond into the deployment-frequency response. One trend aggregator, built
 * from the pond and the deployment-frequency aggregation, supplies both the overall trend and the
 * tenant sparklines. Two separate queries over the deployments the user can see produce the lists.
 * Both lists share the same mapping, so they render identically, and the same length cap applies
 * to the lists and the tenant sparkline request.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Insights.Data;

namespace Octopus.Core.Features.Insights.Bff.Project.DeploymentFrequency
{
    internal static class GetInsightsForProjectBffResponseDeploymentFrequencyFactory
    {
        /// <summary>
        /// At most ten rows per list. For example, with fifteen qualifying deployments, the five
        /// oldest or smallest are dropped.
        /// </summary>
        const int DefaultListLength = 10;

        /// <summary>
        /// Reuses one aggregator for Overall and ForTenants so both trends come from the same
        /// deployment-frequency aggregation of the pond.
        /// </summary>
        public static GetInsightsForProjectBffResponseDeploymentFrequency Create(InsightsDataPond pond)
        {
            var builder = new InsightsTrendCalculatorBuilder(pond);
            var aggregator = builder
                .AggregateBy(InsightsAggregator.GetDeploymentFrequency);
            
            return new GetInsightsForProjectBffResponseDeploymentFrequency(
                overallTrend: aggregator.Overall(),
                mostRecentSuccessful: GetMostRecentSuccessfulDeployments(pond),
                longestTimeSincePreviouslySuccessfulDeployment: GetLongestTimeSincePreviouslySuccessfulDeployment(pond),
                tenantTrends: aggregator.ForTenants().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength)
            );
        }

        /// <summary>
        /// Keeps successes without guided failure, sorts by completion time descending and takes
        /// ten. An empty source yields an empty array rather than null.
        /// </summary>
        static IReadOnlyList<GetInsightsForProjectBffResponseDeploymentFrequency.Deployment> GetMostRecentSuccessfulDeployments(InsightsDataPond pond) 
            => pond.AllDeploymentsInTimePeriodTheUserCanSee
                .Where(d => d.WasSuccessWithoutGuidedFailure)
                .OrderByDescending(d => d.CompletedTime)
                .Take(DefaultListLength)
                .Select(d => MapToDeployment(pond, d))
                .ToArray();

        /// <summary>
        /// Deployments with no measured gap are filtered out before sorting. For example, gaps of
        /// 3h, 1d and 2h come out in the order 1d, 3h, 2h.
        /// </summary>
        static IReadOnlyList<GetInsightsForProjectBffResponseDeploymentFrequency.Deployment> GetLongestTimeSincePreviouslySuccessfulDeployment(InsightsDataPond pond)
            => pond.AllDeploymentsInTimePeriodTheUserCanSee
                .Where(d => d.TimeSincePreviouslySuccessfulDeployment.HasValue)
                .OrderByDescending(d => d.TimeSincePreviouslySuccessfulDeployment)
                .Take(DefaultListLength)
                .Select(d => MapToDeployment(pond, d))
                .ToArray();

        /// <summary>
        /// The release version uses its original string form. The tenant name is resolved through
        /// the documents the user can see, via GetNameIfNotNull with the deployment's tenant id.
        /// </summary>
        static GetInsightsForProjectBffResponseDeploymentFrequency.Deployment MapToDeployment(InsightsDataPond pond, InsightsDeploymentWithMetrics deployment)
            => new GetInsightsForProjectBffResponseDeploymentFrequency.Deployment(
                deployment.Id,
                deployment.ReleaseId,
                deployment.ReleaseVersion.OriginalString,
                deployment.TenantId,
                pond.DocumentsTheUserCanSee.GetNameIfNotNull(deployment.TenantId),
                deployment.CompletedTime,
                deployment.TimeSincePreviouslySuccessfulDeployment);
    }
}
