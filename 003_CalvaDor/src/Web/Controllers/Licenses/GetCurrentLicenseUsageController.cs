/*
 * Returns current license usage on a GET to licenses/licenses-current-usage by sending the bound
 * request through the mediator's Request call and returning the Resource member of the response.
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
    public class GetCurrentLicenseUsageController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetCurrentLicenseUsageController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("licenses/licenses-current-usage")]
        public async Task<LicenseUsageResource> GetCurrentLicenseUsage(GetCurrentLicenseUsageRequest request, CancellationToken cancellationToken)
        {
            // Only the LicenseUsageResource reaches the client; any other response members are
            // dropped.
            return (await mediator.Request<GetCurrentLicenseUsageRequest, GetCurrentLicenseUsageResponse>(request, cancellationToken)).Resource;
        }
    }
}
