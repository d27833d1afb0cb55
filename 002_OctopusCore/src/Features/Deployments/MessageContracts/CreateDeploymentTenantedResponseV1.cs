/*
 * Carries the reply to CreateDeploymentTenantedCommandV1 as an array of DeploymentServerTask
 * entries, each pairing a deployment id with a server task id.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Deployments.MessageContracts;

public class CreateDeploymentTenantedResponseV1
{
    protected CreateDeploymentTenantedResponseV1()
    {
    }

    public CreateDeploymentTenantedResponseV1(DeploymentServerTask[] deploymentServerTasks)
    {
        this.DeploymentServerTasks = deploymentServerTasks;
    }

    [Required]
    public DeploymentServerTask[] DeploymentServerTasks { get; set; }
}
