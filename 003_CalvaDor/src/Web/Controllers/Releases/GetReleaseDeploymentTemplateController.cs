/*
 * Returns the deployment template for a release: the bound request goes through the mediator's
 * Request, and the Resource property of the response is handed back.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseDeploymentTemplateController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetReleaseDeploymentTemplateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The release segment here is named {id} rather than {releaseId} as in the preview and
        /// deployments routes, so the route offers its value under the name id.
        /// </summary>
        [HttpGet("releases/{id}/deployments/template")]
        public async Task<DeploymentTemplateResource> GetReleaseDeploymentTemplate(GetReleaseDeploymentTemplateRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleaseDeploymentTemplateRequest, GetReleaseDeploymentTemplateResponse>(request, cancellationToken);
            return response.Resource;
        }
    }
}
