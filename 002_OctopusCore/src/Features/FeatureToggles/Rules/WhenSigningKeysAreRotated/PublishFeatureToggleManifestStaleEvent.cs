/*
 * Republishes a project's signing-key rotation event as a manifest stale event for the same space
 * and project. Key rotation therefore triggers the same stale-manifest event as toggle and tenant
 * tag changes.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.FeatureToggles.Events;
using Octopus.Core.Infrastructure.ServiceBus;

namespace Octopus.Core.Features.FeatureToggles.Rules.WhenSigningKeysAreRotated;

[Endpoint("MessageBusEndpoint")]
public class PublishFeatureToggleManifestStaleEvent(IMediator mediator) : IEventuallyHandleEvent<ProjectFeatureToggleClientIdentifierSigningKeysRotatedEvent>
{
    public async Task Handle(ProjectFeatureToggleClientIdentifierSigningKeysRotatedEvent e, CancellationToken cancellationToken)
    {
        await mediator.Publish(new FeatureToggleManifestStaleEvent(e.SpaceId, e.ProjectId), cancellationToken);
    }
}
