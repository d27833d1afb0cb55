/*
 * Caches feature toggle client identifiers per space, project, environment and tenant. GetOrAdd
 * returns the cached identifier, or one built by the factory when none is cached. Evict takes only
 * a space and a project.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Toggles;

public interface IFeatureToggleClientIdentifierCache
{
    Task<string> GetOrAdd(
        SpaceId spaceId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        TenantId tenantId,
        Func<string> clientIdentifierFactory,
        CancellationToken cancellationToken);

    Task Evict(
        SpaceId spaceId,
        ProjectId projectId,
        CancellationToken cancellationToken);
}
