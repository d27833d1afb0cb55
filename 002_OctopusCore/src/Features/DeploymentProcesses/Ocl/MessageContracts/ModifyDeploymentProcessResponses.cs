/*
 * Defines the four response messages that match the modify commands. Each wraps the resulting
 * process: the first versions use DeploymentProcessResource and the Experimental V2 versions use
 * DeploymentProcessV2Resource. Database and Git responses have the same shape.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentProcesses.Ocl.MessageContracts;

[MessageContract]
public class ModifyDeploymentProcessInDatabaseResponse
{
    protected ModifyDeploymentProcessInDatabaseResponse() {}
        
    public ModifyDeploymentProcessInDatabaseResponse(DeploymentProcessResource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    [Required]
    public DeploymentProcessResource DeploymentProcess { get; set; } = null!;
}

[Experimental]
[MessageContract]
public class ModifyDeploymentProcessInDatabaseResponseV2
{
    protected ModifyDeploymentProcessInDatabaseResponseV2() {}
        
    public ModifyDeploymentProcessInDatabaseResponseV2(DeploymentProcessV2Resource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    [Required]
    public DeploymentProcessV2Resource DeploymentProcess { get; set; } = null!;
}

[MessageContract]
public class ModifyDeploymentProcessInGitResponse
{
    protected ModifyDeploymentProcessInGitResponse() {}
        
    public ModifyDeploymentProcessInGitResponse(DeploymentProcessResource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    [Required]
    public DeploymentProcessResource DeploymentProcess { get; set; } = null!;
}

[Experimental]
[MessageContract]
public class ModifyDeploymentProcessInGitResponseV2
{
    protected ModifyDeploymentProcessInGitResponseV2() {}
        
    public ModifyDeploymentProcessInGitResponseV2(DeploymentProcessV2Resource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    [Required]
    public DeploymentProcessV2Resource DeploymentProcess { get; set; } = null!;
}
