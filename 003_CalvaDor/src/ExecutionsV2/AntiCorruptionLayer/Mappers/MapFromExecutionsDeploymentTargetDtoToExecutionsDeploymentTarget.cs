/*
 * Rebuilds an ExecutionsDeploymentTarget from its DTO. Scalar and collection fields are copied
 * directly, and the endpoint and precheck are converted by their own mappers.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsDeploymentTargetDtoToExecutionsDeploymentTarget
    {
        public static ExecutionsDeploymentTarget Map(ExecutionsDeploymentTargetDto dto)
        {
            // Arguments are positional, so their order must match the ExecutionsDeploymentTarget
            // constructor. That order differs from the DTO order used by the reverse mapper: here
            // the DTO's SemanticVersion follows IsDisabled, and the role, environment and tenant
            // collections come before the policy and platform fields.
            return new ExecutionsDeploymentTarget(
                dto.Id,
                dto.Name,
                MapFromEndpointDtoToExecutionsEndpoint.Map(dto.EndpointDto),
                dto.IsInProcess, dto.IsDisabled,
                dto.SemanticVersion,
                dto.HealthStatus,
                dto.HealthLastChecked,
                dto.Roles, 
                dto.EnvironmentIds,
                dto.TenantTags,  
                dto.TargetTagIds,
                dto.TenantIds,
                dto.TenantedDeploymentMode, 
                dto.MachinePolicyId,
                dto.Slug,
                dto.IsRunningInContainer,
                dto.OperatingSystem,
                dto.Architecture,
                MapFromMachinePrecheckDtoToMachinePrecheck.Map(dto.Precheck));
        }
    }
}
