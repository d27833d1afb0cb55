/*
 * Converts a connectivity policy to its message DTO, returning null for null and otherwise copying
 * the skip-machine behaviour, unhealthy-target exclusion flag and target roles.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromExecutionsDeploymentConnectivityPolicyToDeploymentConnectivityPolicyDto
{
    /// <summary>
    /// The attribute tells nullable analysis that a non-null policy always produces a non-null DTO.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("deploymentConnectivityPolicy")]
    public static DeploymentConnectivityPolicyDto? Map(DeploymentConnectivityPolicy? deploymentConnectivityPolicy)
    {
        if(deploymentConnectivityPolicy is null)
        {
            return null;
        }
        return new DeploymentConnectivityPolicyDto(deploymentConnectivityPolicy.SkipMachineBehavior, deploymentConnectivityPolicy.ExcludeUnhealthyTargets, deploymentConnectivityPolicy.TargetRoles);
    }
}
