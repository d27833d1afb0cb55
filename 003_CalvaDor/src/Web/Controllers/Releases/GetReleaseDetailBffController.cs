/*
 * Serves release detail from the BFF base by forwarding the bound request through the mediator's
 * Request and returning the response object whole.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseDetailBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetReleaseDetailBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("releases/{releaseId}")]
        public async Task<GetReleaseDetailBffResponse> GetReleaseDetailBff(GetReleaseDetailBffRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleaseDetailBffRequest, GetReleaseDetailBffResponse>(request, cancellationToken);
            // The whole response is the payload, so fields added to GetReleaseDetailBffResponse
            // reach the client without any change to this method.
            return response;
        }
    }
}
