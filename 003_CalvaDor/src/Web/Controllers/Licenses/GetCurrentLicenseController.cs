/*
 * Serves the current license over HTTP GET by passing the bound request to the mediator and
 * returning only the Resource part of its response, so callers get a LicenseResource rather than
 * the response wrapper.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Licensing.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Licenses
{
    public class GetCurrentLicenseController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetCurrentLicenseController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("licenses/licenses-current")]
        public async Task<LicenseResource> GetCurrentLicense(GetCurrentLicenseRequest request, CancellationToken cancellationToken)
        {
            // The token goes on to the handler so it can see that the client has aborted the
            // request.
            var response = await mediator.Request<GetCurrentLicenseRequest, GetCurrentLicenseResponse>(request, cancellationToken);
            return response.Resource;
        }
    }
}
