/*
 * Records that a space's task queue was stopped. ToApiEvent maps it to
 * SpaceTaskQueueStoppedEventV1 and identifies the space by its slug, not by its id as the added
 * and modified events do.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.Events
{
    public class SpaceTaskQueueStoppedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public SpaceTaskQueueStoppedDomainEvent(Space space)
        {
            Space = space;
        }
        public Space Space { get; }

        public IEvent ToApiEvent()
        {
            return new SpaceTaskQueueStoppedEventV1(Space.Slug);
        }
    }
}
