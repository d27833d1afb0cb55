/*
 * Response contract carrying the deployment process resource after a database-stored update has
 * been validated and saved.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;

public class ModifyDeploymentProcessV2BffInDatabaseResponse : IResponse
{
    protected ModifyDeploymentProcessV2BffInDatabaseResponse()
    {
    }

    public ModifyDeploymentProcessV2BffInDatabaseResponse(DeploymentProcessResource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }


    /// <summary>
    /// null! only silences nullable analysis, and the public constructor assigns the real value.
    /// </summary>
    [Required] public DeploymentProcessResource DeploymentProcess { get; set; } = null!;
}
