/*
 * Carries the reply to CreateDeploymentUntenantedCommandV1 as an array of DeploymentServerTask
 * entries, the same shape as the tenanted reply.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Deployments.MessageContracts;

public class CreateDeploymentUntenantedResponseV1
{
    protected CreateDeploymentUntenantedResponseV1()
    {
    }

    public CreateDeploymentUntenantedResponseV1(DeploymentServerTask[] deploymentServerTasks)
    {
        this.DeploymentServerTasks = deploymentServerTasks;
    }

    [Required]
    public DeploymentServerTask[] DeploymentServerTasks { get; set; }
}
