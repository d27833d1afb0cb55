/*
 * Returns the current license status over HTTP GET: the bound request goes through the mediator,
 * and only the response's Resource, a LicenseStatusResource, is sent back, so the wrapper itself
 * never reaches the caller.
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
    public class GetCurrentLicenseStatusController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetCurrentLicenseStatusController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("licenses/licenses-current-status")]
        public async Task<LicenseStatusResource> GetCurrentLicenseStatus(GetCurrentLicenseStatusRequest request, CancellationToken cancellationToken)
        {
            // Queries in these controllers go through mediator.Request and commands through
            // mediator.Do; keep that pairing when adding an endpoint.
            var response = await mediator.Request<GetCurrentLicenseStatusRequest, GetCurrentLicenseStatusResponse>(request, cancellationToken);
            return response.Resource;
        }
    }
}
