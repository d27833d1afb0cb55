/*
 * Carries the change failure rate section of an insights report: an overall trend, recent failed
 * deployments, and sparkline pairs broken down by project, environment and tenant. Every value is
 * set once through the constructor and exposed through get-only properties, so an instance cannot
 * change after it is built.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using NodaTime;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Bff.Report.FailureRate;

public class GetInsightsForReportBffResponseChangeFailureRate
{
        /// <summary>
        /// Stores each argument as given, with no checks, and keeps the caller's recentFailures
        /// list by reference rather than copying it.
        /// </summary>
        public GetInsightsForReportBffResponseChangeFailureRate(InsightsTrendResource<double?> overallTrend,
            IReadOnlyList<Deployment> recentFailures,
            InsightsSparklinePairResource<ProjectId, ProjectName, double?> projectTrends,
            InsightsSparklinePairResource<DeploymentEnvironmentId, DeploymentEnvironmentName, double?> environmentTrends,
            InsightsSparklinePairResource<TenantId, TenantName, double?> tenantTrends)
        {
            OverallTrend = overallTrend;
            RecentFailures = recentFailures;
            ProjectTrends = projectTrends;
            EnvironmentTrends = environmentTrends;
            TenantTrends = tenantTrends;
        }

        [Required]
        public InsightsTrendResource<double?> OverallTrend { get; }

        [Required]
        public IReadOnlyList<Deployment> RecentFailures { get; }

        /// <summary>
        /// The three breakdown trends are marked Optional, while the overall trend and failure list
        /// are Required, so consumers should not rely on the breakdowns being present.
        /// </summary>
        [Optional]
        public InsightsSparklinePairResource<ProjectId, ProjectName, double?> ProjectTrends { get; }

        [Optional]
        public InsightsSparklinePairResource<DeploymentEnvironmentId, DeploymentEnvironmentName, double?> EnvironmentTrends { get; }

        [Optional]
        public InsightsSparklinePairResource<TenantId, TenantName, double?> TenantTrends { get; }

        /// <summary>
        /// TenantId and TenantName are nullable, so a row may describe a deployment without a
        /// tenant; State and HadGuidedFailure are carried as separate fields.
        /// </summary>
        public record Deployment(DeploymentId Id,
            ProjectId ProjectId,
            ProjectName ProjectName,
            ReleaseId ReleaseId,
            string ReleaseVersion,
            DeploymentEnvironmentId EnvironmentId,
            DeploymentEnvironmentName EnvironmentName,
            TenantId? TenantId,
            TenantName? TenantName,
            Instant CompletedTime,
            ServerTaskState State,
            bool HadGuidedFailure);
}
