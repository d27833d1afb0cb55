/*
 * Builds the lead-time section of a project's insights from the data pond. Create computes an
 * overall lead-time trend and per-tenant sparklines through one trend builder. It then adds three
 * lists drawn from the deployments in the period that the user can see. MapToDeployment or the
 * local tenant helper shapes each list entry, and both look up tenant names among the documents
 * the user can see.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Model.Insights;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning.Octopus;

namespace Octopus.Core.Features.Insights.Bff.Project.LeadTime;

static class GetInsightsForProjectBffResponseLeadTimeFactory
{
    /// <summary>
    /// Cap on the length of each list and on the number of tenant sparklines.
    /// </summary>
    const int DefaultListLength = 10;

    public static GetInsightsForProjectBffResponseLeadTime Create(InsightsDataPond pond)
    {
        var latestSuccessfulDeployments = GetLatestSuccessfulDeployments(pond);
        // The list is newest first, so its first entry is the latest; when the list is empty, the
        // lifted subtraction gives null.
        var timeSinceLastSuccessfulDeploy = pond.Now - latestSuccessfulDeployments.FirstOrDefault()?.CompletedTime;

        // One builder, aggregated by lead time, serves both the overall trend and the tenant
        // sparklines.
        var trendBuilder = new InsightsTrendCalculatorBuilder(pond)
            .AggregateBy(InsightsAggregator.GetLeadTime);

        return new(trendBuilder.Overall(),
            timeSinceLastSuccessfulDeploy,
            GetLongestLeadTime(pond),
            latestSuccessfulDeployments,
            trendBuilder.ForTenants().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength),
            GetTenantsNotRecentlyDeployedTo(pond));
    }

    static GetInsightsForProjectBffResponseLeadTime.Deployment[] GetLongestLeadTime(InsightsDataPond pond)
    {
        // Each filter guards a value that MapToDeployment reads, including the two it dereferences
        // with the null-forgiving operator.
        return pond.AllDeploymentsInTimePeriodTheUserCanSee
            .Where(d => d.ReleaseVersion != null)
            .Where(d => d.LeadTime.HasValue)
            .Where(d => d.LeadTimeCalculatedFromVersion != null)
            .OrderByDescending(d => d.LeadTime)
            .Take(DefaultListLength)
            .Select(d => MapToDeployment(pond, d))
            .ToArray();
    }

    static GetInsightsForProjectBffResponseLeadTime.Deployment[] GetLatestSuccessfulDeployments(InsightsDataPond pond)
    {
        return pond.AllDeploymentsInTimePeriodTheUserCanSee
            .Where(d => d.LeadTime.HasValue)
            .Where(d => d.LeadTimeCalculatedFromVersion != null)
            .OrderByDescending(d => d.CompletedTime)
            .Take(DefaultListLength)
            .Select(d => MapToDeployment(pond, d))
            .ToArray();
    }

    static GetInsightsForProjectBffResponseLeadTime.Deployment MapToDeployment(InsightsDataPond pond, InsightsDeploymentWithMetrics deployment)
    {
        // Callers must have filtered out deployments that lack a lead time or source version, or
        // the forced dereferences below throw.
        return new(deployment.Id,
            deployment.ReleaseId,
            deployment.ReleaseVersion.OriginalString,
            deployment.TenantId,
            pond.DocumentsTheUserCanSee.GetNameIfNotNull(deployment.TenantId),
            deployment.CompletedTime,
            deployment.LeadTime!.Value,
            deployment.LeadTimeCalculatedFromVersion!.OriginalString);
    }

    static IReadOnlyList<GetInsightsForProjectBffResponseLeadTime.TenantDeployedAgo> GetTenantsNotRecentlyDeployedTo(InsightsDataPond pond)
    {
        // Tenants with no successful deployment free of guided failure are dropped. The rest sort
        // by time since that deployment, longest first, so a tenant last deployed five days ago
        // comes before one deployed two days ago.
        return pond.AllDeploymentsInTimePeriodTheUserCanSee
            .Where(d => d.TenantId is not null)
            .GroupBy(s => s.TenantId!)
            .Select(g => GetTenantLastDeployedAgo(g.Key, g.ToArray()))
            .WhereNotNull()
            .OrderByDescending(r => r.CompletedAgo)
            .Take(DefaultListLength)
            .ToArray();

        GetInsightsForProjectBffResponseLeadTime.TenantDeployedAgo? GetTenantLastDeployedAgo(TenantId tenantId, IReadOnlyList<InsightsDeploymentWithMetrics> deployments)
        {
            var tenantDeployment = deployments
                .Where(d => d.WasSuccessWithoutGuidedFailure)
                .MaxBy(d => d.CompletedTime);

            if (tenantDeployment == null) return null;

            return new(
                tenantId,
                pond.DocumentsTheUserCanSee.GetName(tenantId),
                tenantDeployment.Id,
                tenantDeployment.ReleaseId,
                tenantDeployment.ReleaseVersion.OriginalString,
                tenantDeployment.CompletedTime,
                pond.Now - tenantDeployment.CompletedTime);
        }
    }
}
