/*
 * Lists the deployments of a release as a ResourceCollection of DeploymentResource, fetched
 * through the mediator's Request and unwrapped from the response's Deployments property.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseDeploymentsController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetReleaseDeploymentsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Ends at deployments with no further segment, so it never matches the longer preview and
        /// previews templates under the same releases/{releaseId}/deployments prefix.
        /// </summary>
        [HttpGet("releases/{releaseId}/deployments")]
        public async Task<ResourceCollection<DeploymentResource>> GetReleaseDeployments(GetReleaseDeploymentsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleaseDeploymentsRequest, GetReleaseDeploymentsResponse>(request, cancellationToken);
            return response.Deployments;
        }
    }
}
