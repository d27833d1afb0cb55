/*
 * Fetches a deployment process by its own id rather than by project. It forwards the bound request
 * to the mediator and returns only the process held in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

namespace CalvaDor.Web.Controllers.DeploymentProcesses;

public class GetDeploymentProcessSnapshotController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetDeploymentProcessSnapshotController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The {id} route value is bound into the request. Unlike the project-scoped process routes,
    /// this route has no project segment.
    /// </summary>
    [HttpGet("deploymentprocesses/{id}")]
    public async Task<DeploymentProcessResource> GetDeploymentProcessSnapshot(GetDeploymentProcessSnapshotRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentProcessSnapshotRequest, GetDeploymentProcessSnapshotResponse>(request, cancellationToken);
        return response.DeploymentProcess;
    }
}
