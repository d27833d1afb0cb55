/*
 * Rebuilds the child-deployment release variables from their service-bus DTO. The project id,
 * package version and injected variables are copied directly, and the raw deployment condition is
 * wrapped in a new object whose type is set by the DeployReleaseVariables constructor.
 */
using DeployReleaseVariables =
    Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested.DeployRelease.Variables;
using ChildDeploymentContracts = Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeployReleaseVariablesDtoToDeployReleaseVariables
{
    public static DeployReleaseVariables Map(ChildDeploymentContracts.DeployReleaseVariablesDto dto)
    {
        return new DeployReleaseVariables(dto.ProjectId,
            dto.PackageVersion,
            dto.VariablesToInject,
            new(dto.DeploymentCondition));
    }       
}
