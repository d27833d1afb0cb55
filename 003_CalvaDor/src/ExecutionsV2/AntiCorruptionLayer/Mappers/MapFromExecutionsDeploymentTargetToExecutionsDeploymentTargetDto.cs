/*
 * Flattens an ExecutionsDeploymentTarget into the ExecutionsDeploymentTargetDto message contract,
 * with the endpoint and precheck converted by their own mappers.
 * MapFromExecutionsDeploymentTargetDtoToExecutionsDeploymentTarget rebuilds the model from this
 * DTO.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsDeploymentTargetToExecutionsDeploymentTargetDto
    {
        public static ExecutionsDeploymentTargetDto Map(ExecutionsDeploymentTarget deploymentTarget)
        {
            // Positional arguments follow the DTO constructor, not the model one. Health, policy,
            // platform and precheck come before the role, environment, tenant and tag collections,
            // and the model's Version fills the slot that the inverse mapper reads back as
            // SemanticVersion. Adding a field means updating both mappers at matching positions.
            return new ExecutionsDeploymentTargetDto(deploymentTarget.Id,
                deploymentTarget.Name,
                MapFromExecutionsEndpointToEndpointDto.Map(deploymentTarget.Endpoint), 
                deploymentTarget.Version,
                deploymentTarget.IsInProcess,
                deploymentTarget.IsDisabled,
                deploymentTarget.HealthStatus,
                deploymentTarget.HealthLastChecked,
                deploymentTarget.MachinePolicyId,
                deploymentTarget.Slug,
                deploymentTarget.IsRunningInContainer,
                deploymentTarget.OperatingSystem,
                deploymentTarget.Architecture,
                MapFromMachinePrecheckToMachinePrecheckDto.Map(deploymentTarget.Precheck),
                deploymentTarget.Roles, 
                deploymentTarget.EnvironmentIds,
                deploymentTarget.TenantTags,
                deploymentTarget.TagIds,
                deploymentTarget.TenantIds,
                deploymentTarget.TenantedDeploymentMode);
        }
    }
}
