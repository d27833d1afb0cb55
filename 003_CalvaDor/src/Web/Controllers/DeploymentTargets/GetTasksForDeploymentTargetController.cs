/*
 * Lists server tasks for one deployment target through two routes that send the same request to
 * the same mediator handler. They differ only in what they return: the older route gives back just
 * the task collection, while the v1 route returns the whole response object.
 */
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.DeploymentTargets
{
    public class GetTasksForDeploymentTargetController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetTasksForDeploymentTargetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("machines/{id}/tasks")]
        public async Task<ResourceCollection<TaskResource>> GetTasksForDeploymentTarget_Legacy(
            GetTasksForDeploymentTargetRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetTasksForDeploymentTargetRequest, GetTasksForDeploymentTargetResponse>(request, cancellationToken);
            // Callers of this older route lose every response member except ResourceCollection.
            return response.ResourceCollection;
        }

        [HttpGet("machines/{id}/tasks/v1")]
        public async Task<GetTasksForDeploymentTargetResponse> GetTasksForDeploymentTarget(
            GetTasksForDeploymentTargetRequest request,
            CancellationToken cancellationToken)
        {
            // Returning the response itself keeps every field it carries in the v1 body.
            return await mediator.Request<GetTasksForDeploymentTargetRequest, GetTasksForDeploymentTargetResponse>(request, cancellationToken);
        }
    }
}
