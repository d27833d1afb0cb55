/*
 * Reads a project's deployment process in V2 form. It follows the V1 database and gitRef routes
 * but binds V2 request types and returns DeploymentProcessV2Resource, unwrapped from the
 * mediator's response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

namespace CalvaDor.Web.Controllers.DeploymentProcesses;

/// <summary>
/// The class is marked ExperimentalApi. Its routes end in /v2, so they sit beside the V1 routes on
/// the same prefix and do not replace them.
/// </summary>
[ExperimentalApi]
public class GetDeploymentProcessV2Controller : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetDeploymentProcessV2Controller(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/deploymentprocesses/v2")]
    public async Task<DeploymentProcessV2Resource> GetDeploymentProcessInDatabase(GetDeploymentProcessInDatabaseRequestV2 request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentProcessInDatabaseRequestV2, GetDeploymentProcessInDatabaseResponseV2>(request, cancellationToken);
        return response.DeploymentProcessResource;
    }

    [HttpGet("projects/{projectId}/{gitRef}/deploymentprocesses/v2")]
    public async Task<DeploymentProcessV2Resource> GetDeploymentProcessInGit(GetDeploymentProcessInGitRequestV2 request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentProcessInGitRequestV2, GetDeploymentProcessInGitResponseV2>(request, cancellationToken);
        return response.DeploymentProcessResource;
    }
}
