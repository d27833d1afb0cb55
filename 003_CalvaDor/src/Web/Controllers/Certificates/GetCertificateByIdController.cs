/*
 * Fetches one certificate by id through the mediator and returns only the resource from the
 * response.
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
    public class GetCertificateByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetCertificateByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("certificates/{id}")]
        public async Task<CertificateResource> GetCertificateById(GetCertificateByIdRequest request, CancellationToken cancellationToken)
        {
            // The mediator response is unwrapped so that the body is the CertificateResource
            // itself and not the response envelope.
            var response = await mediator.Request(request, cancellationToken);
            return response.Resource;
        }
    }
}
