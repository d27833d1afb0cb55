/*
 * A domain event raised when a support request is created. ToApiEvent turns it into an API event
 * that carries only the request id.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.SupportRequests.Events;

namespace Octopus.Core.Model.SupportRequests.Events
{
    public class SupportRequestCreatedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public SupportRequestCreatedDomainEvent(SupportRequest supportRequest)
        {
            SupportRequest = supportRequest;
        }

        public SupportRequest SupportRequest { get; }

        public IEvent ToApiEvent()
        {
            return new SupportRequestCreatedEvent(SupportRequest.Id);
        }
    }
}
