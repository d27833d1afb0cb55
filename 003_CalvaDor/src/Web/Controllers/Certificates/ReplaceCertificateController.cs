/*
 * Replaces a certificate by posting to its replace route, forwarding the bound command to the
 * mediator and answering with a certificate resource from the reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class ReplaceCertificateController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public ReplaceCertificateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("certificates/{id}/replace")]
        public async Task<CertificateResource> ReplaceCertificate(ReplaceCertificateCommand command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do(command, cancellationToken);

            // Unlike the modify action, this one answers with the result's Replaced property
            // rather than Resource.
            return result.Replaced;
        }
    }
}
