/*
 * Unarchives a certificate through two routes that both send the same command to the mediator. The
 * older route answers with no body, and the v1 route returns the mediator's reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class UnarchiveCertificateController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public UnarchiveCertificateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("certificates/{id}/unarchive")]
        public async Task UnarchiveCertificate_Legacy(UnarchiveCertificateCommand command, CancellationToken cancellationToken)
        {
            // Don't return the result for backwards compatibility
            await mediator.Do(command, cancellationToken);
        }

        /// <summary>
        /// Returns the reply that the legacy route discards. Both actions run the same command, so
        /// calling either one unarchives the certificate.
        /// </summary>
        [HttpPost("certificates/{id}/unarchive/v1")]
        public async Task<UnarchiveCertificateResponse> UnarchiveCertificate(UnarchiveCertificateCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
