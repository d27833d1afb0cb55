/*
 * Builds the Executions DeploymentConnectivityPolicy from its message DTO by passing the
 * skip-machine behavior, the unhealthy-target exclusion flag and the target roles to the
 * constructor.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromDeploymentConnectivityPolicyDtoToExecutionsDeploymentConnectivityPolicy
{
    public static DeploymentConnectivityPolicy Map(DeploymentConnectivityPolicyDto deploymentConnectivityPolicyArguments)
    {
        return new DeploymentConnectivityPolicy(deploymentConnectivityPolicyArguments.SkipMachineBehavior, deploymentConnectivityPolicyArguments.ExcludeUnhealthyTargets, deploymentConnectivityPolicyArguments.TargetRoles);
    }
}
