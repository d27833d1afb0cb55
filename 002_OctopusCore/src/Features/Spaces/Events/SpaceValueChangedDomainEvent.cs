/*
 * Abstract base for domain events about a changed space value. It holds the space, and subclasses
 * such as the slug change event add the previous value.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;

namespace Octopus.Core.Features.Spaces.Events;

public abstract class SpaceValueChangedDomainEvent : IDomainEvent
{
    public SpaceValueChangedDomainEvent(Space space)
    {
        Space = space;
    }

    public Space Space { get; }
}
