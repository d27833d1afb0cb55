/*
 * Loads one deployment by id by passing the bound request to the mediator and returning only the
 * Deployment resource from its response.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Deployments
{
    public class GetDeploymentByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetDeploymentByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("deployments/{id}")]
        public async Task<DeploymentResource> GetDeploymentById(
            GetDeploymentByIdRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetDeploymentByIdRequest, GetDeploymentByIdResponse>(request, cancellationToken);
            // Other response fields are not sent. What happens for an unknown id is left to the
            // handler.
            return response.Deployment;
        }
    }
}
