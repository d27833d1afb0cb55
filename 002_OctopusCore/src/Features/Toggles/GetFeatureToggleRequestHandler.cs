/*
 * Looks up one feature toggle by space, project and slug through a read-only document store, and
 * maps it and its per-environment settings into a response message. The handler only reads from
 * the injected store. A missing toggle raises EntityNotFoundException instead of returning a null
 * response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Toggles;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Toggles;
using Octopus.Core.Model.FeatureToggles;

namespace Octopus.Core.Features.Toggles;

public class GetFeatureToggleRequestHandler : IHandleRequest<GetFeatureToggleRequest, GetFeatureToggleResponse>
{
    private readonly IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> toggleDocumentStore;
    public GetFeatureToggleRequestHandler(IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> toggleDocumentStore) {
        this.toggleDocumentStore = toggleDocumentStore;
    }

    public async Task<GetFeatureToggleResponse> Handle(GetFeatureToggleRequest request, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync returns null when nothing matches and throws if two toggles share
        // the same space, project and slug, so these three fields must identify at most one
        // toggle.
        var entity = await toggleDocumentStore.Query().SingleOrDefaultAsync(x =>
       x.SpaceId == request.SpaceId && x.ProjectId == request.ProjectId && x.Slug == request.Slug, cancellationToken);

        if (entity == null)
            throw new EntityNotFoundException();

        // Enum strategies are sent as their ToString names wrapped in value types. Tenant
        // collections are reduced to arrays of ids, and segments to key/value pairs.
        return new GetFeatureToggleResponse(
            entity.Id,
            entity.SpaceId,
            entity.ProjectId,
            entity.Name,
            entity.Slug,
            entity.DefaultIsEnabled,
            entity.Environments.Select(t => new FeatureToggleEnvironmentResource(
                t.FeatureToggleId,
                t.DeploymentEnvironmentId,
                t.IsEnabled,
                new ToggleStrategyValue(t.ToggleStrategy.ToString()),
                new TenantTargetingStrategyValue(t.TenantTargetingStrategy.ToString()),
                t.RolloutPercentage,
                t.MinimumVersion,
                [.. t.Tenants.Select(tenant => tenant.TenantId)],
                [.. t.ExcludedTenants.Select(tenant => tenant.TenantId)],
                [.. t.Segments.Select(s => new System.Collections.Generic.KeyValuePair<string, string>(s.Key, s.Value))]
            )).ToArray()
        )
        {
            Description = entity.Description
        };
    }
}
