/*
 * Serves the list of deployment processes. The bound request goes to the mediator, and the caller
 * gets back only the collection held in the response, not the response wrapper.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.DeploymentProcesses
{
    public class GetAllDeploymentProcessesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllDeploymentProcessesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The binder attribute points at the Ids property through nameof, so renaming that
        /// property also updates the attribute.
        /// </summary>
        [HttpGet("deploymentprocesses")]
        public async Task<ResourceCollection<DeploymentProcessResource>> GetAllDeploymentProcesses(
            [StringDelimitedByCommaSupportEnabled(nameof(GetAllDeploymentProcessesRequest.Ids))] GetAllDeploymentProcessesRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetAllDeploymentProcessesRequest, GetAllDeploymentProcessesResponse>(request, cancellationToken);
            return response.DeploymentProcesses;
        }
    }
}
