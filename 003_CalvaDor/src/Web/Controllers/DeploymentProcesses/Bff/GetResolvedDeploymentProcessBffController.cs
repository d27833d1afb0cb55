/*
 * Serves a project's resolved deployment process to the SpaceScopedBffController layer through two
 * GET routes that differ only by a {gitRef} segment. Each route has its own request and response
 * pair, and the action returns just the DeploymentProcessResource carried in the response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.DeploymentProcesses.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.DeploymentProcesses.Bff;

public class GetResolvedDeploymentProcessBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetResolvedDeploymentProcessBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/deploymentprocesses/resolved")]
    public async Task<DeploymentProcessResource> GetResolvedDeploymentProcessBffInDatabase(GetResolvedDeploymentProcessBffInDatabaseRequest request, CancellationToken cancellationToken)
    {
        // Without a gitRef segment, the request goes through the InDatabase types. The await is
        // parenthesised so DeploymentProcessResource is read from the completed response.
        return (await mediator.Request<GetResolvedDeploymentProcessBffInDatabaseRequest, GetResolvedDeploymentProcessBffInDatabaseResponse>(request, cancellationToken)).DeploymentProcessResource;
    }

    [HttpGet("projects/{projectId}/{gitRef}/deploymentprocesses/resolved")]
    public async Task<DeploymentProcessResource> GetResolvedDeploymentProcessBffInGit(GetResolvedDeploymentProcessBffInGitRequest request, CancellationToken cancellationToken)
    {
        // projects/p1/main/deploymentprocesses/resolved matches this route with gitRef main and
        // uses the InGit types. projects/p1/deploymentprocesses/resolved, one segment shorter,
        // matches only the route above.
        return (await mediator.Request<GetResolvedDeploymentProcessBffInGitRequest, GetResolvedDeploymentProcessBffInGitResponse>(request, cancellationToken)).DeploymentProcessResource;
    }
}
