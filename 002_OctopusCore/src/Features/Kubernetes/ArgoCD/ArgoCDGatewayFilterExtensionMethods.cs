/*
 * Narrows an ArgoCD gateway query to the gateways usable in any of the given environments. An
 * empty environment list leaves the query unchanged.
 */
using System.Linq.Expressions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public static class ArgoCDGatewayFilterExtensionMethods
{
    public static IQueryable<ArgoCDGateway> FilterByEnvironmentIds(
        this IQueryable<ArgoCDGateway> query,
        DeploymentEnvironmentId[] environmentIds)
    {
        if (!environmentIds.IsNullOrEmpty())
        {
            // A gateway with no environments matches every filter. For example, filtering by [E1]
            // keeps the gateways scoped to E1 and also every unscoped gateway.
            return query.Where(g =>
                g.Environments.Count == 0 ||
                environmentIds.Any(id => g.Environments.Any(e => e.DeploymentEnvironmentId == id)));
        }

        return query;
    }
}
