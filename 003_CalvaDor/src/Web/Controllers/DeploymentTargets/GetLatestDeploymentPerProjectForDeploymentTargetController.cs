/*
 * Answers, for one deployment target id, with the latest deployment per project as a paginated
 * collection. It relays the bound request to the mediator and returns only that collection from
 * the response.
 */
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.DeploymentTargets
{
    public class GetLatestDeploymentPerProjectForDeploymentTargetController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetLatestDeploymentPerProjectForDeploymentTargetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("machines/{id}/latestdeployments")]
        public async Task<PaginatedCollection<LatestProjectDeployment>> GetLatestDeploymentPerProjectForDeploymentTarget(GetLatestDeploymentPerProjectForDeploymentTargetRequest request,
                                                                                       CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetLatestDeploymentPerProjectForDeploymentTargetRequest, GetLatestDeploymentPerProjectForDeploymentTargetResponse>(request, cancellationToken);
            // ResourceCollection is returned as the PaginatedCollection the route declares. Paging
            // details come from the handler, and any other response fields are dropped.
            return response.ResourceCollection;
        }
    }
}
