/*
 * Domain event for a deleted certificate. It also maps itself to a public API event that carries
 * only the certificate id, and it is published over NServiceBus.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Certificates;

namespace Octopus.Core.Model.Certificates.Events
{
    public class CertificateDeletedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public CertificateDeletedDomainEvent(Certificate certificate)
        {
            Certificate = certificate;
        }
        public Certificate Certificate { get; }

        public IEvent ToApiEvent()
        {
            return new CertificateDeletedEvent(Certificate.Id);
        }

        public MessageDestination PublishTo()
        {
            return MessageDestination.NServiceBus;
        }
    }
}
