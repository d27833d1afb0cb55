/*
 * Turns package artifact set data into its DTO for the service bus. The staged package, each
 * additional variable value and each action package reference go through their own mappers;
 * machine, deployment target and execution ids and the machine name are copied unchanged.
 */
using System.Linq;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageArtifactSetDataToPackageArtifactSetDataDto
{
    public static PackageArtifactSetDataDto Map(PackageArtifactSetData data)
    {
        var stagedPackageDto = MapFromExecutionsStagedPackageToStagedPackageDto.Map(data.StagedPackage);
        // Keys are kept as they are, and only the property values are converted, so the DTO
        // dictionary has the same keys as the source.
        var additionalVariablesDto = data.AdditionalVariables.ToDictionary(
            kvp => kvp.Key,
            kvp => MapFromPropertyValueToPropertyValueDto.Map(kvp.Value)
        );
        // The references are mapped in the source's enumeration order and collected into an array
        // for the DTO.
        var actionPackageReferencesArray = data.ActionPackageReferences
            .Select(MapFromActionPackageReferenceNameToActionPackageReferenceNameDto.Map)
            .ToArray();

        // Arguments are positional, so their order must follow the DTO constructor.
        return new PackageArtifactSetDataDto(
            stagedPackageDto,
            data.MachineId,
            data.DeploymentTargetIds,
            additionalVariablesDto,
            actionPackageReferencesArray,
            data.ExecutionId,
            data.MachineName);
    }
}
