/*
 * Immutable response for the deployment frequency report. It carries an overall trend, the
 * projects with the lowest frequency, two lists of individual deployments, and optional sparkline
 * pairs for projects, environments and tenants. The constructor only assigns its seven arguments
 * to get-only properties, so every value is fixed once the object is built.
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

namespace Octopus.Core.Features.Insights.Bff.Report.DeploymentFrequency
{
    public class GetInsightsForReportBffResponseDeploymentFrequency
    {
        /// <summary>
        /// One row of the two deployment lists. It pairs each id with its display name so the
        /// response can be shown without further lookups. TenantId, TenantName and
        /// TimeSincePreviouslySuccessfulDeployment are nullable, so callers must handle rows where
        /// they are absent.
        /// </summary>
        public record Deployment(DeploymentId Id, ProjectId ProjectId, ProjectName ProjectName, ReleaseId ReleaseId, string ReleaseVersion, DeploymentEnvironmentId EnvironmentId, DeploymentEnvironmentName EnvironmentName, TenantId? TenantId, TenantName? TenantName, Instant CompletedTime, Duration? TimeSincePreviouslySuccessfulDeployment);

        /// <summary>
        /// Stores each argument as given, with no null checks or copying. Lists passed in are held
        /// by reference, and none of the [Required] properties are validated here.
        /// </summary>
        public GetInsightsForReportBffResponseDeploymentFrequency(InsightsTrendResource<int> overallTrend, IReadOnlyList<InsightsSparklineResource<ProjectId, ProjectName, int>> projectsWithLowestFrequency, IReadOnlyList<Deployment> longestTimeSincePreviouslySuccessfulDeployment, IReadOnlyList<Deployment> mostRecentSuccessful, InsightsSparklinePairResource<ProjectId, ProjectName, int> projectTrends, InsightsSparklinePairResource<DeploymentEnvironmentId, DeploymentEnvironmentName, int> environmentTrends, InsightsSparklinePairResource<TenantId, TenantName, int> tenantTrends)
        {
            OverallTrend = overallTrend;
            ProjectsWithLowestFrequency = projectsWithLowestFrequency;
            LongestTimeSincePreviouslySuccessfulDeployment = longestTimeSincePreviouslySuccessfulDeployment;
            MostRecentSuccessful = mostRecentSuccessful;
            ProjectTrends = projectTrends;
            EnvironmentTrends = environmentTrends;
            TenantTrends = tenantTrends;
        }
        /// <summary>
        /// [Required] comes from System.ComponentModel.DataAnnotations, so a validator run over
        /// this object treats a null value here as invalid.
        /// </summary>
        [Required]
        public InsightsTrendResource<int> OverallTrend { get; }
        [Required]
        public IReadOnlyList<InsightsSparklineResource<ProjectId, ProjectName, int>> ProjectsWithLowestFrequency { get; }
        [Required]
        public IReadOnlyList<Deployment> LongestTimeSincePreviouslySuccessfulDeployment { get; }
        [Required]
        public IReadOnlyList<Deployment> MostRecentSuccessful { get; }
        /// <summary>
        /// The three trend pairs are marked [Optional] rather than [Required], unlike the four
        /// members above.
        /// </summary>
        [Optional]
        public InsightsSparklinePairResource<ProjectId, ProjectName, int> ProjectTrends { get; }
        [Optional]
        public InsightsSparklinePairResource<DeploymentEnvironmentId, DeploymentEnvironmentName, int> EnvironmentTrends { get; }
        [Optional]
        public InsightsSparklinePairResource<TenantId, TenantName, int> TenantTrends { get; }
    }
}
