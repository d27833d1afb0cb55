/*
 * Deletes a certificate, or, when it has archived replaced revisions, rolls it back to the newest
 * one instead.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Certificates
{
    public class DeleteCertificateCommandHandler : IHandleCommand<DeleteCertificateCommand, DeleteCertificateResponse>
    {
        readonly IDocumentStore<Certificate, string> certificateDocumentStore;
        readonly IDomainEventBroker domainEventBroker;

        public DeleteCertificateCommandHandler(IDocumentStore<Certificate, string> certificateDocumentStore, IDomainEventBroker domainEventBroker)
        {
            this.certificateDocumentStore = certificateDocumentStore;
            this.domainEventBroker = domainEventBroker;
        }

        public async Task<DeleteCertificateResponse> Handle(DeleteCertificateCommand command, CancellationToken cancellationToken)
        {
            // Revisions are looked up by this certificate's id through
            // FindMostRecentReplacedCertificate.
            var certificate = await certificateDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            var replacedCertificate = await certificateDocumentStore.FindMostRecentReplacedCertificate(certificate.Id, cancellationToken);

            // When a prior revision exists, the live certificate is restored from it, the revision
            // document is removed and the live one is updated. The certificate id survives, and
            // the event reports the revision as deleted. For example, deleting a certificate that
            // has ids under its "-r-" prefix brings back the latest archived one.
            if (replacedCertificate != null)
            {
                certificate.Restore(replacedCertificate);
                await certificateDocumentStore.Remove(replacedCertificate, cancellationToken, true);
                await certificateDocumentStore.Update(certificate, cancellationToken);
                await domainEventBroker.Publish(new CertificateDeletedDomainEvent(replacedCertificate), cancellationToken);
            }
            else
            {
                // Without revisions, the certificate itself is removed and reported as deleted.
                await certificateDocumentStore.Remove(certificate, cancellationToken, true);
                await domainEventBroker.Publish(new CertificateDeletedDomainEvent(certificate), cancellationToken);
            }

            return new DeleteCertificateResponse();
        }
    }
}
