/*
 * Lists certificates for the space by passing the bound request to the mediator and returning its
 * resource collection.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class GetCertificatesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetCertificatesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("certificates")]
        public async Task<ResourceCollection<CertificateResource>> GetCertificates(GetCertificatesRequest request, CancellationToken cancellationToken)
        {
            // The action returns the ResourceCollection wrapper and not a bare list, so
            // collection-level data the response carries reaches the client.
            var response = await mediator.Request(request, cancellationToken);
            return response.Resources;
        }
    }
}
