/*
 * Immutable response carrying lead-time insights: an overall trend, a list of deployments,
 * sparkline pairs for projects, environments and tenants, and tenants with their last deployment.
 * All values arrive through the constructor and are exposed as get-only properties. Attributes
 * mark which parts are required and which are optional; durations are nullable in the trends and
 * non-nullable in the nested records.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using NodaTime;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Bff.Report.LeadTime
{
    public class GetInsightsForReportBffResponseLeadTime
    {
        /// <summary>
        /// Each argument is stored in its matching property without checks, so a null passed for a
        /// [Required] property is kept as null; nothing here enforces the attributes.
        /// </summary>
        public GetInsightsForReportBffResponseLeadTime(
            InsightsTrendResource<Duration?> overallTrend,
            IReadOnlyList<Deployment> longest,
            InsightsSparklinePairResource<ProjectId, ProjectName, Duration?> projectTrends,
            InsightsSparklinePairResource<DeploymentEnvironmentId, DeploymentEnvironmentName, Duration?> environmentTrends,
            InsightsSparklinePairResource<TenantId, TenantName, Duration?> tenantTrends,
            IReadOnlyList<TenantDeployedAgo> tenantsNotRecentlyDeployedTo)
        {
            OverallTrend = overallTrend;
            Longest = longest;
            ProjectTrends = projectTrends;
            EnvironmentTrends = environmentTrends;
            TenantTrends = tenantTrends;
            TenantsNotRecentlyDeployedTo = tenantsNotRecentlyDeployedTo;
        }

        [Required]
        public InsightsTrendResource<Duration?> OverallTrend { get; }
        [Required]
        public IReadOnlyList<Deployment> Longest { get; }
        /// <summary>
        /// These three sparkline pairs are marked [Optional], unlike OverallTrend, Longest and
        /// TenantsNotRecentlyDeployedTo, so consumers should handle their absence.
        /// </summary>
        [Optional]
        public InsightsSparklinePairResource<ProjectId, ProjectName, Duration?> ProjectTrends { get; }
        [Optional]
        public InsightsSparklinePairResource<DeploymentEnvironmentId, DeploymentEnvironmentName, Duration?> EnvironmentTrends { get; }
        [Optional]
        public InsightsSparklinePairResource<TenantId, TenantName, Duration?> TenantTrends { get; }
        [Required]
        public IReadOnlyList<TenantDeployedAgo> TenantsNotRecentlyDeployedTo { get; }

        /// <summary>
        /// Carries IDs together with display names so no lookups are needed;
        /// LeadTimeCalculatedFromVersion is a separate string from ReleaseVersion and is stored as
        /// given.
        /// </summary>
        public record Deployment(
            DeploymentId Id,
            ProjectId ProjectId,
            ProjectName ProjectName,
            ReleaseId ReleaseId,
            string ReleaseVersion,
            DeploymentEnvironmentId EnvironmentId,
            DeploymentEnvironmentName EnvironmentName,
            TenantId TenantId,
            TenantName TenantName,
            Instant CompletedTime,
            Duration LeadTime,
            string LeadTimeCalculatedFromVersion);

        /// <summary>
        /// CompletedAgo is not derived from CompletedTime here, so the caller supplies both and
        /// must keep them consistent.
        /// </summary>
        public record TenantDeployedAgo(
            TenantId TenantId,
            TenantName TenantName,
            DeploymentId Id,
            ReleaseId ReleaseId,
            string ReleaseVersion,
            Instant CompletedTime,
            Duration CompletedAgo);
    }
}
