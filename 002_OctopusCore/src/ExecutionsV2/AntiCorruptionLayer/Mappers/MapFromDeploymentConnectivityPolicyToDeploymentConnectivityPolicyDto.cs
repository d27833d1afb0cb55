/*
 * Builds the start-execution connectivity DTO from the domain policy. Skip-machine behavior, the
 * unhealthy-target flag and target roles pass straight through, with no policy id and no enum
 * translation.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeploymentConnectivityPolicyToDeploymentConnectivityPolicyDto
{
    public static DeploymentConnectivityPolicyDto Map(Octopus.Core.ExecutionsV2.Connectivity.DeploymentConnectivityPolicy deploymentConnectivityPolicy)
    {
        return new DeploymentConnectivityPolicyDto(
            deploymentConnectivityPolicy.SkipMachineBehavior,
            deploymentConnectivityPolicy.ExcludeUnhealthyTargets,
            deploymentConnectivityPolicy.TargetRoles);
    }
}
