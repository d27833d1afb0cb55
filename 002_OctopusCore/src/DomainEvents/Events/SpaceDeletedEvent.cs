/*
 * Immutable event carrying only the id of the deleted space.
 */
namespace Octopus.Core.DomainEvents.Events
{
    public class SpaceDeletedEvent : DomainEvent
    {
        public string SpaceId { get; }

        public SpaceDeletedEvent(string spaceId)
        {
            SpaceId = spaceId;
        }
    }
}
