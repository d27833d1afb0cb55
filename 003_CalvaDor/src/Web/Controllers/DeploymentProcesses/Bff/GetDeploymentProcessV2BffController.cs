/*
 * Serves a project's v2 deployment process to the SpaceScopedBffController layer through two GET
 * routes, one without and one with a {gitRef} segment. Each action sends its own request type to
 * the mediator. It returns only the DeploymentProcessResource read from the matching response
 * type.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.DeploymentProcesses.Bff;

public class GetDeploymentProcessV2BffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetDeploymentProcessV2BffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/deploymentprocesses/v2")]
    public async Task<DeploymentProcessResource> GetDeploymentProcessV2BffInDatabase(GetDeploymentProcessV2BffInDatabaseRequest request, CancellationToken cancellationToken)
    {
        // With no gitRef in the path, the InDatabase request and response types are used. The
        // awaited call sits in parentheses so the property is read from the response, not from the
        // task.
        return (await mediator.Request<GetDeploymentProcessV2BffInDatabaseRequest, GetDeploymentProcessV2BffInDatabaseResponse>(request, cancellationToken)).DeploymentProcessResource;
    }

    [HttpGet("projects/{projectId}/{gitRef}/deploymentprocesses/v2")]
    public async Task<DeploymentProcessResource> GetDeploymentProcessV2BffInGit(GetDeploymentProcessV2BffInGitRequest request, CancellationToken cancellationToken)
    {
        // A path such as projects/p1/main/deploymentprocesses/v2 has one more segment than the
        // route above, so it matches here with gitRef main and goes through the InGit types.
        return (await mediator.Request<GetDeploymentProcessV2BffInGitRequest, GetDeploymentProcessV2BffInGitResponse>(request, cancellationToken)).DeploymentProcessResource;
    }
}
