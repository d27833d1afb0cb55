/*
 * Records a change of space slug. The previous slug is captured at construction, but the new one
 * is read from Space when ToApiEvent runs, so it reflects the space's slug at that moment.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Spaces;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.Events;

public class SpaceSlugChangedDomainEvent : SpaceValueChangedDomainEvent, IMapToApiEvent
{
    public SpaceSlugChangedDomainEvent(Space space, SpaceSlug oldValue) : base(space)
    {
        OldValue = oldValue;
    }

    public SpaceSlug OldValue { get; }

    public IEvent ToApiEvent()
    {
        return new SpaceSlugChangedEventV1(OldValue, Space.Slug);
    }
}
