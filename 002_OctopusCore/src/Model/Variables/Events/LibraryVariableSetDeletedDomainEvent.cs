/*
 * Domain event for a deleted library variable set. It keeps the whole set but maps to an API event
 * carrying only its Id, and it publishes to the NServiceBus destination.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.LibraryVariableSets.Events;

namespace Octopus.Core.Model.Variables.Events
{
    public record LibraryVariableSetDeletedDomainEvent(LibraryVariableSet LibraryVariableSet) : IDomainEvent, IMapToApiEvent
    {
        public LibraryVariableSet LibraryVariableSet { get; init; } = LibraryVariableSet;

        public IEvent ToApiEvent() => new LibraryVariableSetDeletedEvent(this.LibraryVariableSet.Id);

        public MessageDestination PublishTo() => MessageDestination.NServiceBus;
    }
}
