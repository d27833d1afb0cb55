/*
 * Generates a self-signed certificate by sending the bound command to the mediator and returning
 * the resulting resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class CreateSelfSignedCertificateController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateSelfSignedCertificateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("certificates/generate")]
        public async Task<CertificateResource> CreateSelfSignedCertificate(CreateSelfSignedCertificateCommand command, CancellationToken cancellationToken)
        {
            // Unlike the create route, this one returns the bare resource rather than a Created
            // result, so it gets the default success status and no Location header.
            var response = await mediator.Do(command, cancellationToken);
            return response.Resource;
        }
    }
}
