using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using NodaTime;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Model.ServerTasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Bff.Project.FailureRate;

/// <summary>
/// Change-failure view: overall trend, recent failed deployments and per-tenant trends.
/// </summary>
public class GetInsightsForProjectBffResponseChangeFailureRate
{
    public GetInsightsForProjectBffResponseChangeFailureRate(InsightsTrendResource<double?> overallTrend,
        IReadOnlyList<Deployment> recentFailures,
        InsightsSparklinePairResource<TenantId, TenantName, double?>? tenantTrends)
    {
        OverallTrend = overallTrend;
        RecentFailures = recentFailures;
        TenantTrends = tenantTrends;
    }

    [Required]
    public InsightsTrendResource<double?> OverallTrend { get; }

    [Required]
    public IReadOnlyList<Deployment> RecentFailures { get; }

    /// <summary>
    /// Null when there are no per-tenant trends to show.
    /// </summary>
    [Optional]
    public InsightsSparklinePairResource<TenantId, TenantName, double?>? TenantTrends { get; }

    /// <summary>
    /// Deployment is a record to avoid recursive structures because Release is defined in CalvaDor.MessageContracts..., and a dependency
    /// on ReleaseUiDefinition (the back reference from Release) is undesirable at this point of time due to the restructuring in the Dashboard code.
    /// The majority of other usages in the code base use the same pattern of recreating data blobs rather than recursively using them.
    /// </summary>
    public record Deployment(
        DeploymentId Id,
        ReleaseId ReleaseId,
        string ReleaseVersion,
        TenantId? TenantId,
        TenantName? TenantName,
        Instant CompletedTime,
        ServerTaskState State,
        bool HadGuidedFailure);
}
