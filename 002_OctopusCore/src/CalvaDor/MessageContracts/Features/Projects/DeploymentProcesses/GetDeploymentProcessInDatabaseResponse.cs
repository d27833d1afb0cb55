/*
 * Wraps the deployment process read from the database as the reply to
 * GetDeploymentProcessInDatabaseRequest, filled through the constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// The deployment process that was asked for.
/// </summary>
[MessageContract]
public class GetDeploymentProcessInDatabaseResponse
{
    protected GetDeploymentProcessInDatabaseResponse()
    {
    }

    public GetDeploymentProcessInDatabaseResponse(DeploymentProcessResource deploymentProcessResource)
    {
        DeploymentProcessResource = deploymentProcessResource;
    }

    /// <summary>
    /// Starts null; [Required] flags a reply built without the process.
    /// </summary>
    [Required]
    public DeploymentProcessResource DeploymentProcessResource { get; set; } = default!;
}
