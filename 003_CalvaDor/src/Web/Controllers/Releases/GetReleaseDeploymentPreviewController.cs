/*
 * Builds a deployment preview for one release in one environment, optionally for one tenant, by
 * sending the bound request through the mediator's Request and returning the preview resource from
 * the response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseDeploymentPreviewController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetReleaseDeploymentPreviewController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Two templates map to this one action. A request using the shorter form gets no tenantId
        /// from the route, while the longer form supplies one. Any route change has to keep both
        /// forms working.
        /// </summary>
        [HttpGet("releases/{releaseId}/deployments/preview/{environmentId}")]
        [HttpGet("releases/{releaseId}/deployments/preview/{environmentId}/{tenantId}")]
        public async Task<DeploymentPreviewResource> GetReleaseDeploymentPreview(GetReleaseDeploymentPreviewRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleaseDeploymentPreviewRequest, GetReleaseDeploymentPreviewResponse>(request, cancellationToken);

            return response.Resource;
        }
    }
}
