/*
 * Picks releases for a project, environment and channel: either the release currently deployed
 * successfully, or the one eligible to be promoted from a source environment to a destination
 * environment. Each query also has a tenant form that answers for many tenants at once as a
 * dictionary keyed by tenant, where any tenant may map to a null release, just as the single form
 * may return null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Model.Projects;

public interface IReleaseSelector
{
    Task<Release?> GetCurrentSuccessfulRelease(Project project, StaticDeploymentEnvironment environment, Channel channel, CancellationToken cancellationToken);
    Task<IReadOnlyDictionary<Tenant, Release?>> GetCurrentSuccessfulRelease(Project project, StaticDeploymentEnvironment environment, Channel channel, IReadOnlyCollection<Tenant> tenants, CancellationToken cancellationToken);
    Task<Release?> GetCurrentReleaseEligibleForPromotion(Project project, StaticDeploymentEnvironment sourceEnvironment, StaticDeploymentEnvironment destinationEnvironment, Channel channel, CancellationToken cancellationToken);
    Task<IReadOnlyDictionary<Tenant, Release?>> GetCurrentReleaseEligibleForPromotion(Project project, StaticDeploymentEnvironment sourceEnvironment, StaticDeploymentEnvironment destinationEnvironment, Channel channel, IReadOnlyCollection<Tenant> tenants, CancellationToken cancellationToken);
}
