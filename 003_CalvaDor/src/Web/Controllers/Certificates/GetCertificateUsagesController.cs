/*
 * Reports where a certificate is used by passing the bound request to the mediator.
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
    public class GetCertificateUsagesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetCertificateUsagesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("certificates/{id}/usages")]
        public async Task<CertificateUsageResource> GetCertificateUsages(GetCertificateUsagesRequest request, CancellationToken cancellationToken)
        {
            // Unlike the other certificate reads, the mediator's result is returned as it is,
            // because its type is already the CertificateUsageResource served as the body.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
