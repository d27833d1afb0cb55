/*
 * Records that a space was added and keeps both the space model and the acting user. ToApiEvent
 * turns it into the published SpaceAddedEvent, converting the model's id with ToSpaceId and
 * passing the user id unchanged.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Resources.Spaces.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Spaces.Events
{
    public class SpaceAddedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public SpaceAddedDomainEvent(Space space, UserId userId)
        {
            Space = space;
            UserId = userId;
        }
        public Space Space { get; }
        public UserId UserId { get; }

        public IEvent ToApiEvent()
        {
            return new SpaceAddedEvent(Space.Id.ToSpaceId(), UserId);
        }
    }
}
