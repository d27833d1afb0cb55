/*
 * Records that a space was deleted. It keeps only the SpaceId, not the space itself, and
 * ToApiEvent passes that id straight into a SpaceDeletedEvent.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Resources.Spaces.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.Events
{
    public class SpaceDeletedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public SpaceDeletedDomainEvent(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public SpaceId SpaceId { get; }

        public IEvent ToApiEvent()
        {
            return new SpaceDeletedEvent(SpaceId);
        }
    }
}
