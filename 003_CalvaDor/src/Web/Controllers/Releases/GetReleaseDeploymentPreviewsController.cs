/*
 * Produces deployment previews for a release in bulk by sending the bound request through the
 * mediator's Request and returning the array of preview resources from the response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseDeploymentPreviewsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetReleaseDeploymentPreviewsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Uses POST even though it only issues a mediator Request and changes nothing itself, so
        /// the request can be bound from a body. AllowGuest, from the web security namespace, sets
        /// this action apart from the single-preview GET, which lacks it.
        /// </summary>
        [HttpPost("releases/{releaseId}/deployments/previews")]
        [AllowGuest]
        public async Task<DeploymentPreviewResource[]> GetReleaseDeploymentPreviews(GetReleaseDeploymentPreviewsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleaseDeploymentPreviewsRequest, GetReleaseDeploymentPreviewsResponse>(request, cancellationToken);

            return response.Resources;
        }
    }
}
