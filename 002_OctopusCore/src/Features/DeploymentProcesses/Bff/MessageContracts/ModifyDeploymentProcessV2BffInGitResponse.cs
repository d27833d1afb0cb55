/*
 * Response contract carrying the deployment process resource after a Git-stored update has been
 * validated and saved.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;

public class ModifyDeploymentProcessV2BffInGitResponse : IResponse
{
    protected ModifyDeploymentProcessV2BffInGitResponse()
    {
    }

    public ModifyDeploymentProcessV2BffInGitResponse(DeploymentProcessResource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    /// <summary>
    /// null! only satisfies nullable analysis, and the public constructor sets the real value.
    /// </summary>
    [Required] public DeploymentProcessResource DeploymentProcess { get; set; } = null!;
}
