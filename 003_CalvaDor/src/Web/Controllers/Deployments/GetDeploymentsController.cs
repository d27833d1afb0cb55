/*
 * Lists deployments on the older GET deployments route by relaying the bound request to the
 * mediator. It returns the DeploymentResources collection from the response.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Web.Infrastructure.Binders;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Deployments
{
    public class GetDeploymentsController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetDeploymentsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("deployments")]
        public async Task<ResourceCollection<DeploymentResource>> GetDeployments_Legacy([StringDelimitedByCommaSupportEnabled(
                "Ids",
                "Channels",
                "Environments",
                "Tenants",
                "Projects")] GetDeploymentsRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetDeploymentsRequest, GetDeploymentsResponse>(request, cancellationToken);
            // The ! only silences the nullable warning, so a null collection is returned as is.
            return response.DeploymentResources!;
        }
    }
}
