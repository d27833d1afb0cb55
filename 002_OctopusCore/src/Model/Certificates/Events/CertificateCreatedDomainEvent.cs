/*
 * Domain event carrying the certificate that was just created.
 */
namespace Octopus.Core.Model.Certificates.Events
{
    public class CertificateCreatedDomainEvent: IDomainEvent
    {
        public CertificateCreatedDomainEvent(Certificate certificate)
        {
            Certificate = certificate;
        }
        public Certificate Certificate { get; }
    }
}
