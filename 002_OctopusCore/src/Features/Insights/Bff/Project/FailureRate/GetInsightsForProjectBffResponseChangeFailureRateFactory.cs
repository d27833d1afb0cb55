/*
 * Builds the project change-failure-rate response from an insights data pond. An aggregator using
 * the change-failure-rate aggregation supplies the overall trend and the tenant sparkline pair. A
 * query over the deployments the user can see lists recent preventable failures, each resolved to
 * its tenant name and carrying its task state and guided-failure flag.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Features.Insights.Data;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Bff.Project.FailureRate
{
    internal static class GetInsightsForProjectBffResponseChangeFailureRateFactory
    {
        /// <summary>
        /// Caps both the recent-failure list and the tenant sparkline request at ten entries.
        /// </summary>
        const int DefaultListLength = 10;

        /// <summary>
        /// Arguments are positional: overall trend, recent failures, then tenant sparklines.
        /// Reordering them would mismatch the response constructor.
        /// </summary>
        public static GetInsightsForProjectBffResponseChangeFailureRate Create(InsightsDataPond pond)
        {
            var aggregator = new InsightsTrendCalculatorBuilder(pond)
                .AggregateBy(InsightsAggregator.GetChangeFailureRate);

            return new GetInsightsForProjectBffResponseChangeFailureRate(
                aggregator.Overall(),
                GetRecentFailures(pond),
                aggregator.ForTenants().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength)
            );
        }

        /// <summary>
        /// Keeps only preventable failures, newest completion first, and returns at most ten. With
        /// none in the period, the result is an empty array.
        /// </summary>
        static IReadOnlyList<GetInsightsForProjectBffResponseChangeFailureRate.Deployment> GetRecentFailures(InsightsDataPond pond) =>
            pond.AllDeploymentsInTimePeriodTheUserCanSee
                .Where(d => d.WasPreventableFailure)
                .OrderByDescending(d => d.CompletedTime)
                .Select(d => new GetInsightsForProjectBffResponseChangeFailureRate.Deployment(
                    d.Id,
                    d.ReleaseId,
                    d.ReleaseVersion.OriginalString,
                    d.TenantId,
                    pond.DocumentsTheUserCanSee.GetNameIfNotNull(d.TenantId),
                    d.CompletedTime,
                    d.TaskState,
                    d.HadGuidedFailure))
                .Take(DefaultListLength)
                .ToArray();
    }
}
