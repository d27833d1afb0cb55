/*
 * Shapes a project's deployment-frequency insights for the caller. It contains an overall trend,
 * two lists of deployments and optional per-tenant sparklines. The nested Deployment record is the
 * row type shared by both lists, carrying identifiers, the tenant name, the completion time and
 * the gap since the previous successful deployment.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using NodaTime;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Features.Insights.Data;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Bff.Project.DeploymentFrequency
{
    public class GetInsightsForProjectBffResponseDeploymentFrequency
    {
        /// <summary>
        /// Assigns the four arguments directly to read-only properties, so the response cannot be
        /// altered after construction.
        /// </summary>
        public GetInsightsForProjectBffResponseDeploymentFrequency(
            InsightsTrendResource<int> overallTrend, 
            IReadOnlyList<GetInsightsForProjectBffResponseDeploymentFrequency.Deployment> mostRecentSuccessful,
            IReadOnlyList<GetInsightsForProjectBffResponseDeploymentFrequency.Deployment> longestTimeSincePreviouslySuccessfulDeployment,
            InsightsSparklinePairResource<TenantId, TenantName, int>? tenantTrends)
        {
            OverallTrend = overallTrend;
            MostRecentSuccessful = mostRecentSuccessful;
            LongestTimeSincePreviouslySuccessfulDeployment = longestTimeSincePreviouslySuccessfulDeployment;
            TenantTrends = tenantTrends;
        }

        [Required] public InsightsTrendResource<int> OverallTrend { get; }

        /// <summary>
        /// The factory fills this with deployments that succeeded without guided failure, newest
        /// first, capped at ten.
        /// </summary>
        [Required] public IReadOnlyList<Deployment> MostRecentSuccessful { get; }
        /// <summary>
        /// Ordered by the largest gap since the previous success. Only deployments with such a gap
        /// are included.
        /// </summary>
        [Required] public IReadOnlyList<Deployment> LongestTimeSincePreviouslySuccessfulDeployment { get;  }

        /// <summary>
        /// Null when the tenant sparkline helper produces none.
        /// </summary>
        [Optional] public InsightsSparklinePairResource<TenantId, TenantName, int>? TenantTrends { get; }

        /// <summary>
        /// Each field is copied directly from the source deployment except TenantName, which is
        /// looked up separately. TimeSincePreviouslySuccessfulDeployment is null when no prior
        /// success is known.
        /// </summary>
        public record Deployment(
            DeploymentId Id,
            ReleaseId ReleaseId,
            string ReleaseVersion,
            TenantId TenantId,
            TenantName TenantName,
            Instant CompletedTime,
            Duration? TimeSincePreviouslySuccessfulDeployment
        );
    }
}
