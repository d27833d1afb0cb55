/*
 * Exposes the current license's feature data over HTTP GET by passing the bound request to the
 * mediator and returning its response object unchanged, so the whole
 * GetCurrentLicenseFeaturesResponse becomes the response body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Licensing.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Licenses
{
    public class GetCurrentLicenseFeaturesController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetCurrentLicenseFeaturesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("licenses/licenses-current-features")]
        public async Task<GetCurrentLicenseFeaturesResponse> GetCurrentLicenseFeatures(GetCurrentLicenseFeaturesRequest request, CancellationToken cancellationToken)
        {
            // Unlike the sibling license endpoints, nothing is unwrapped here, so changing the
            // response type changes what callers receive.
            return await mediator.Request<GetCurrentLicenseFeaturesRequest, GetCurrentLicenseFeaturesResponse>(request, cancellationToken);
        }
    }
}
