/*
 * Empty base type for every event handed to domain event observers.
 */
namespace Octopus.Core.DomainEvents
{
    public abstract class DomainEvent
    {
    }
}
