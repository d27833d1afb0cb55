/*
 * Archives a certificate by loading it from the certificate store, refusing if it already carries
 * an archive timestamp, stamping it with the clock's local time and saving it back. The response
 * carries no data.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.Certificates
{
    public class ArchiveCertificateCommandHandler : IHandleCommand<ArchiveCertificateCommand, ArchiveCertificateResponse>
    {
        readonly IDocumentStore<Certificate, string> certificateStore;
        readonly IClock clock;

        public ArchiveCertificateCommandHandler(IDocumentStore<Certificate, string> certificateStore, IClock clock)
        {
            this.certificateStore = certificateStore;
            this.clock = clock;
        }

        public async Task<ArchiveCertificateResponse> Handle(ArchiveCertificateCommand command, CancellationToken cancellationToken)
        {
            var certificate = await certificateStore.GetAsync(command.Id.Value, cancellationToken);
            // Archived doubles as the archived flag: any non-null value means already archived, so
            // a second call fails with a DomainException instead of overwriting the first
            // timestamp.
            if (certificate.Archived != null)
                throw new Model.Exceptions.DomainException("You cannot archive a certificate that is already archived.");

            certificate.Archived = clock.GetLocalTime();
            await certificateStore.Update(certificate, cancellationToken);

            return new ArchiveCertificateResponse();
        }
    }
}
