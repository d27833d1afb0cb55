/*
 * Narrows a runbook run query by project, environment or tenant ids. Each filter returns a query
 * that the next can extend, and it adds a Contains condition only when its list has entries, so
 * the filters can be chained in any order.
 */
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Runbooks;

/// <summary>
/// Query filters for runbook runs; a null or empty id list leaves the query unfiltered.
/// </summary>
public static class RunbookRunFilterExtensionMethods
{
    /// <summary>
    /// The IsNullOrEmpty check before it is what makes the null-forgiving operator on ids hold.
    /// </summary>
    public static IQueryable<RunbookRun> FilterByProjectIds(this IQueryable<RunbookRun> query, ProjectId[]? ids)
        => ids.IsNullOrEmpty() ? query : query.Where(r => ids!.Contains(r.ProjectId));

    public static IQueryable<RunbookRun> FilterByEnvironmentIds(this IQueryable<RunbookRun> query, DeploymentEnvironmentId[]? ids)
        => ids.IsNullOrEmpty() ? query : query.Where(r => ids!.Contains(r.EnvironmentId));

    public static IQueryable<RunbookRun> FilterByTenantIds(this IQueryable<RunbookRun> query, TenantId[]? ids)
        => ids.IsNullOrEmpty() ? query : query.Where(r => ids!.Contains(r.TenantId));
}
