/*
 * Restores an archived certificate. It loads the certificate by id and refuses when the
 * certificate is not archived or has been replaced. Otherwise it clears the archived marker and
 * saves the certificate through the store.
 */
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Certificates;

public class UnarchiveCertificateCommandHandler : IHandleCommand<UnarchiveCertificateCommand, UnarchiveCertificateResponse>
{
    readonly IDocumentStore<Model.Certificate, string> certificateStore;

    public UnarchiveCertificateCommandHandler(IDocumentStore<Model.Certificate, string> certificateStore)
    {
        this.certificateStore = certificateStore;
    }

    public async Task<UnarchiveCertificateResponse> Handle(UnarchiveCertificateCommand command, CancellationToken cancellationToken)
    {
        var certificate = await certificateStore.GetAsync(command.Id.Value, cancellationToken);

        // A null Archived value means the certificate is not archived, so there is nothing to
        // restore.
        if (certificate.Archived == null)
            throw new DomainException("You cannot unarchive a certificate that has not been archived.");

        // A replaced certificate must stay archived; an empty or whitespace ReplacedBy counts as
        // not replaced.
        if (!string.IsNullOrWhiteSpace(certificate.ReplacedBy))
            throw new DomainException("You cannot unarchive a certificate that has been replaced.");

        // Clearing Archived is the whole change; nothing else on the certificate is altered before
        // saving.
        certificate.Archived = null;

        // This handler uses a store that supports domain events so the audit event is
        // handled by the event handler
        await certificateStore.Update(certificate, cancellationToken);

        return new UnarchiveCertificateResponse();
    }
}
