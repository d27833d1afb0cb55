/*
 * Returns where a certificate is used. It forwards the bound request for the id in the route to
 * the mediator and returns the whole reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Certificates.Bff
{
    public class GetCertificateUsagesBffController : SpaceScopedBffController
    {
        private readonly IMediator mediator;

        public GetCertificateUsagesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("certificates/{id}/usages")]
        public async Task<GetCertificateUsagesBffResponse> GetCertificateUsagesBff(GetCertificateUsagesBffRequest request, CancellationToken cancellationToken)
        {
            // The reply is returned unwrapped, unlike the certificate API actions, which pick out
            // a single resource.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
