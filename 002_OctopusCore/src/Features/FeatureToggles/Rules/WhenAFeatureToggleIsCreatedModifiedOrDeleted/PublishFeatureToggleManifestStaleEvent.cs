/*
 * Turns each feature created, modified or deleted event into a FeatureToggleManifestStaleEvent,
 * published through the mediator. The stale event is for the same space and project as the
 * triggering event. All three handlers share one private method. As a result, the stale event
 * carries only the space and project, with no detail of which feature changed or how.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.FeatureToggles.Events;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureToggleIsCreatedModifiedOrDeleted;

[Endpoint("MessageBusEndpoint")]
public class PublishFeatureToggleManifestStaleEvent(IMediator mediator) :
    IEventuallyHandleEvent<FeatureCreatedEvent>,
    IEventuallyHandleEvent<FeatureModifiedEvent>,
    IEventuallyHandleEvent<FeatureDeletedEvent>
{
    public async Task Handle(FeatureCreatedEvent e, CancellationToken cancellationToken)
    {
        await PublishStaleEvent(e.SpaceId, e.ProjectId, cancellationToken);
    }

    public async Task Handle(FeatureModifiedEvent e, CancellationToken cancellationToken)
    {
        await PublishStaleEvent(e.SpaceId, e.ProjectId, cancellationToken);
    }

    public async Task Handle(FeatureDeletedEvent e, CancellationToken cancellationToken)
    {
        await PublishStaleEvent(e.SpaceId, e.ProjectId, cancellationToken);
    }

    /// <summary>
    /// The published event is identical for all three triggers, so a later handler cannot tell
    /// which kind of change caused it.
    /// </summary>
    private async Task PublishStaleEvent(SpaceId spaceId, ProjectId projectId, CancellationToken cancellationToken)
    {
        await mediator.Publish(new FeatureToggleManifestStaleEvent(spaceId, projectId), cancellationToken);
    }
}
