/*
 * Handles V2 writes of a project's deployment process through a plain route and a gitRef route.
 * Each route sends its V2 command through mediator.Do and returns the V2 process taken from the
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentProcesses.Ocl.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.DeploymentProcesses;

/// <summary>
/// Marked ExperimentalApi. The /v2 suffix keeps these PUT routes apart from the V1 ones that
/// ModifyDeploymentProcessController serves on the same prefixes.
/// </summary>
[ExperimentalApi]
public class ModifyDeploymentProcessV2Controller : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public ModifyDeploymentProcessV2Controller(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("projects/{projectId}/deploymentprocesses/v2")]
    public async Task<DeploymentProcessV2Resource> ModifyDeploymentProcessInDatabase(ModifyDeploymentProcessInDatabaseCommandV2 command, CancellationToken cancellationToken)
    {
        // Writes go through Do, whereas the read controllers use Request.
        var response = await mediator.Do<ModifyDeploymentProcessInDatabaseCommandV2, ModifyDeploymentProcessInDatabaseResponseV2>(command, cancellationToken);
        return response.DeploymentProcess;
    }

    [HttpPut("projects/{projectId}/{gitRef}/deploymentprocesses/v2")]
    public async Task<DeploymentProcessV2Resource> ModifyDeploymentProcessInGit(ModifyDeploymentProcessInGitCommandV2 command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyDeploymentProcessInGitCommandV2, ModifyDeploymentProcessInGitResponseV2>(command, cancellationToken);
        return response.DeploymentProcess;
    }
}
