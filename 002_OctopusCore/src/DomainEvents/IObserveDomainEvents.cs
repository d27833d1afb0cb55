/*
 * Receives each raised domain event through one Raise call per event.
 */
namespace Octopus.Core.DomainEvents
{
    public interface IObserveDomainEvents
    {
        void Raise(DomainEvent domainEvent);
    }
}
