/*
 * Each method narrows a deployment query on one id field. Because each one returns a query, they
 * chain, and the filters combine as AND. For example, FilterByProjectIds(p) followed by
 * FilterByTenantIds(t) keeps the deployments whose project is in p and whose tenant is in t.
 */
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Deployments;

/// <summary>
/// Query filters for deployments; a null or empty id list leaves the query unfiltered.
/// </summary>
public static class DeploymentFilterExtensionMethods
{
    /// <summary>
    /// The ! only tells the compiler what the check has already proved: this branch runs only for a
    /// non-null, non-empty array.
    /// </summary>
    public static IQueryable<Deployment> FilterByDeploymentIds(this IQueryable<Deployment> query, DeploymentId[]? ids)
        => ids.IsNullOrEmpty() ? query : query.Where(d => ids!.Contains(d.Id));

    public static IQueryable<Deployment> FilterByProjectIds(this IQueryable<Deployment> query, ProjectId[]? ids)
        => ids.IsNullOrEmpty() ? query : query.Where(d => ids!.Contains(d.ProjectId));

    public static IQueryable<Deployment> FilterByEnvironmentIds(this IQueryable<Deployment> query, DeploymentEnvironmentId[]? ids)
        => ids.IsNullOrEmpty() ? query : query.Where(d => ids!.Contains(d.EnvironmentId));

    public static IQueryable<Deployment> FilterByChannelIds(this IQueryable<Deployment> query, ChannelId[]? ids)
        => ids.IsNullOrEmpty() ? query : query.Where(d => ids!.Contains(d.ChannelId));

    /// <summary>
    /// Follows the same pattern on TenantId: a deployment is kept only when its TenantId equals one
    /// of the given ids.
    /// </summary>
    public static IQueryable<Deployment> FilterByTenantIds(this IQueryable<Deployment> query, TenantId[]? ids)
        => ids.IsNullOrEmpty() ? query : query.Where(d => ids!.Contains(d.TenantId));
}
