/*
 * Reads one project's deployment process through two routes that differ only by a gitRef segment.
 * Each route binds its own request type, sends it to the mediator and returns the resource taken
 * from the matching response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

namespace CalvaDor.Web.Controllers.DeploymentProcesses;

public class GetDeploymentProcessController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetDeploymentProcessController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/deploymentprocesses")]
    public async Task<DeploymentProcessResource> GetDeploymentProcessInDatabase(GetDeploymentProcessInDatabaseRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentProcessInDatabaseRequest, GetDeploymentProcessInDatabaseResponse>(request, cancellationToken);
        return response.DeploymentProcessResource;
    }

    /// <summary>
    /// Same shape as the action above. The extra gitRef route value travels in a separate request
    /// type, so each of the two routes reaches the mediator as its own message.
    /// </summary>
    [HttpGet("projects/{projectId}/{gitRef}/deploymentprocesses")]
    public async Task<DeploymentProcessResource> GetDeploymentProcessInGit(GetDeploymentProcessInGitRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentProcessInGitRequest, GetDeploymentProcessInGitResponse>(request, cancellationToken);
        return response.DeploymentProcessResource;
    }
}
