/*
 * When a tenant's tags change, this finds the projects whose feature toggles reference any added
 * or removed tag. A tag counts if it appears in any environment's included or excluded tag list.
 * It then publishes one manifest stale event per such project. Project ids are de-duplicated, so
 * several affected toggles in one project yield one event. Nothing is published when no toggle
 * matches.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.FeatureToggles.Events;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Infrastructure.ServiceBus;

namespace Octopus.Core.Features.FeatureToggles.Rules.WhenATenantsTagsAreModified;

[Endpoint("MessageBusEndpoint")]
public class CheckIfFeatureToggleManifestIsStale(IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> featureToggles, IMediator mediator) : IEventuallyHandleEvent<TenantTagsChangedEvent>
{
    public async Task Handle(TenantTagsChangedEvent e, CancellationToken cancellationToken)
    {
        // Removed tags count as much as added ones, since either changes which of a toggle's tag
        // rules the tenant matches.
        var changedTagIds = e.AddedTagIds.Concat(e.RemovedTagIds).ToList();
        var changedFeatureToggles = (await featureToggles.Query()
                .Where(ft => ft.Environments.Any(env =>
                    env.TenantTags.Any(t => changedTagIds.Contains(t.TagCanonicalId)) ||
                    env.ExcludedTenantTags.Any(t => changedTagIds.Contains(t.TagCanonicalId))))
                .ToListAsync(cancellationToken))
            .Select(ft => ft.ProjectId)
            .Distinct();

        foreach (var projectId in changedFeatureToggles)
        {
            // The space id comes from the tenant event, not from the matched toggle.
            await mediator.Publish(new FeatureToggleManifestStaleEvent(e.SpaceId, projectId), cancellationToken);
        }
    }
}
