/*
 * Returns the resolved deployment process of a project through a plain route or a gitRef route.
 * Unlike its sibling controllers, it derives from SpaceScopedApiController instead of the
 * default-space variant. The mediator's result type is DeploymentProcessResource itself, so
 * nothing is unwrapped.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.DeploymentProcesses.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

namespace CalvaDor.Web.Controllers.DeploymentProcesses;

public class GetResolvedDeploymentProcessController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetResolvedDeploymentProcessController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/deploymentprocesses/resolved")]
    public async Task<DeploymentProcessResource> GetResolvedDeploymentProcessInDatabase(GetResolvedDeploymentProcessInDatabaseRequest request, CancellationToken cancellationToken)
    {
        // The handler's result is returned as it is, because there is no response wrapper to pick
        // a property from.
        var result = await mediator.Request<GetResolvedDeploymentProcessInDatabaseRequest, DeploymentProcessResource>(request, cancellationToken);
        return result;
    }

    [HttpGet("projects/{projectId}/{gitRef}/deploymentprocesses/resolved")]
    public async Task<DeploymentProcessResource> GetResolvedDeploymentProcessInGit(GetResolvedDeploymentProcessInGitRequest request, CancellationToken cancellationToken)
    {
        // Same pass-through as above, for the gitRef request type.
        var result = await mediator.Request<GetResolvedDeploymentProcessInGitRequest, DeploymentProcessResource>(request, cancellationToken);
        return result;
    }
}
