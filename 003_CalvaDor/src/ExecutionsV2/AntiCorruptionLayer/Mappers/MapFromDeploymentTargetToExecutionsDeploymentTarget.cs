/*
 * Builds an ExecutionsDeploymentTarget from a domain DeploymentTarget. The endpoint is rebuilt
 * through the DTO mappers, and health, tags, tenancy and machine policy are flattened into
 * constructor arguments. The overload taking IEndpointService first derives EndpointMappingData
 * from the target's endpoint, then delegates to the overload that takes the mapping data.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning.Semver;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeploymentTargetToExecutionsDeploymentTarget
{
    [return: NotNullIfNotNull(nameof(deploymentTarget))]
    public static ExecutionsDeploymentTarget? Map(DeploymentTarget? deploymentTarget, EndpointMappingData? endpointMappingData)
    {
        // Returns null if either the target or the mapping data is null.
        if (deploymentTarget == null || endpointMappingData == null)
            return null;

        // We need to generate this ExecutionsEndpoint because we do not have access to the real Endpoint object when deserializing the target
        var endpoint = MapFromEndpointDtoToExecutionsEndpoint.Map(MapFromEndpointToEndpointDto.Map(deploymentTarget.Endpoint, endpointMappingData));

        // Only Major, Minor and Patch of the health version are carried over, so 3.4.7 becomes
        // SemanticVersion 3.4.7. The result is null when Health or its Version is missing.
        var semanticVersion = deploymentTarget.Health?.Version is not null ? new SemanticVersion(deploymentTarget.Health!.Version!.Major, deploymentTarget.Health.Version.Minor, deploymentTarget.Health.Version.Patch) : null;
        // Status, LastChecked and Precheck come through null-conditional access, so they pass null
        // when Health is absent. Each tag's TagId is converted into a ReferenceCollection, and a
        // missing MachinePolicyId stays null.
        var executionsDeploymentTarget = new ExecutionsDeploymentTarget(deploymentTarget.Id, deploymentTarget.Name, endpoint, deploymentTarget.IsInProcess, deploymentTarget.IsDisabled, semanticVersion, MapFromMachineStatusToExecutionsMachineStatus.Map(deploymentTarget.Health?.Status),
            deploymentTarget.Health?.LastChecked, deploymentTarget.Roles, deploymentTarget.EnvironmentIds, deploymentTarget.TenantTags,
            new ReferenceCollection<DeploymentTargetTagId>(deploymentTarget.Tags.Select(t => t.TagId.ToDeploymentTargetTagId())),
            deploymentTarget.TenantIds, MapFromTenantedDeploymentModeToExecutionsTenantedDeploymentMode.Map(deploymentTarget.TenantedDeploymentParticipation), deploymentTarget.MachinePolicyId?.ToExecutionsMachinePolicyId(), deploymentTarget.Slug,
            deploymentTarget.IsRunningInContainer, deploymentTarget.OperatingSystem, deploymentTarget.Architecture, deploymentTarget.Health?.Precheck);

        return executionsDeploymentTarget;
    }

    [return: NotNullIfNotNull(nameof(deploymentTarget))]
    public static ExecutionsDeploymentTarget? Map(DeploymentTarget? deploymentTarget, IEndpointService endpointService)
    {
        if (deploymentTarget == null)
            return null;

        // The mapping data is derived from the target's own endpoint, so callers without
        // precomputed data can still map a target.
        var endpointMappingData = EndpointMappingData.CreateFrom(deploymentTarget.Endpoint, endpointService);
        return Map(deploymentTarget, endpointMappingData);
    }
}
