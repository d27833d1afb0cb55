/*
 * Reports the packages missing for a release by forwarding the bound request to the mediator and
 * returning the mediator's response object itself, so every field of that response reaches the
 * client.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    /// <summary>
    /// Derives from SpaceScopedApiController rather than the WithDefaultSpace variant used by the
    /// other release controllers, so whatever that base contributes differs for this route.
    /// </summary>
    public class GetMissingPackagesForReleaseController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public GetMissingPackagesForReleaseController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("releases/{releaseId}/missingPackages")]
        public async Task<GetMissingPackagesForReleaseResponse> GetMissingPackagesForRelease(GetMissingPackagesForReleaseRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetMissingPackagesForReleaseRequest, GetMissingPackagesForReleaseResponse>(request, cancellationToken);
        }
    }
}
