/*
 * Updates a project's v2 deployment process for the SpaceScopedBffController layer with two PUT
 * routes, with and without a {gitRef} segment. Each sends its own command type through the
 * mediator's Do. It returns only the DeploymentProcess property of the response, typed as
 * DeploymentProcessResource.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.DeploymentProcesses.Bff;

public class ModifyDeploymentProcessV2BffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public ModifyDeploymentProcessV2BffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("projects/{projectId}/deploymentprocesses/v2")]
    public async Task<DeploymentProcessResource> ModifyDeploymentProcessV2BffInDatabase(ModifyDeploymentProcessV2BffInDatabaseCommand command, CancellationToken cancellationToken)
    {
        // The path without gitRef uses the InDatabase command. The response property read here is
        // DeploymentProcess, not the DeploymentProcessResource name used by the read controllers.
        return (await mediator.Do<ModifyDeploymentProcessV2BffInDatabaseCommand, ModifyDeploymentProcessV2BffInDatabaseResponse>(command, cancellationToken)).DeploymentProcess;
    }

    [HttpPut("projects/{projectId}/{gitRef}/deploymentprocesses/v2")]
    public async Task<DeploymentProcessResource> ModifyDeploymentProcessV2BffInGit(ModifyDeploymentProcessV2BffInGitCommand command, CancellationToken cancellationToken)
    {
        // The extra {gitRef} segment, e.g. main in projects/p1/main/deploymentprocesses/v2,
        // selects the InGit command and response types.
        return (await mediator.Do<ModifyDeploymentProcessV2BffInGitCommand, ModifyDeploymentProcessV2BffInGitResponse>(command, cancellationToken)).DeploymentProcess;
    }
}
