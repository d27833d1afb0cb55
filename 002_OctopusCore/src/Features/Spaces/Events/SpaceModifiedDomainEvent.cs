/*
 * Records that a space was modified and holds the whole space model. ToApiEvent publishes only the
 * space's id, converted with ToSpaceId, as a SpaceModifiedEvent, so the other space details stay
 * inside the domain event.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Resources.Spaces.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.Events
{
    public class SpaceModifiedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public SpaceModifiedDomainEvent(Space space)
        {
            Space = space;
        }
        public Space Space { get; }

        public IEvent ToApiEvent()
        {
            return new SpaceModifiedEvent(Space.Id.ToSpaceId());
        }
    }
}
