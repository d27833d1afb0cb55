/*
 * Converts acquired artifact map package variable data into its DTO. It maps the action package
 * reference name, then rebuilds the additional variables dictionary with the same keys and each
 * property value mapped to its DTO form.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromAcquiredArtifactMapPackageVariableDataToAcquiredArtifactMapPackageVariableDataDto
{
    public static AcquiredArtifactMapPackageVariableDataDto Map(AcquiredArtifactMapPackageVariableData data)
    {
        var actionPackageReferenceName =
            MapFromActionPackageReferenceNameToActionPackageReferenceNameDto.Map(data.ActionPackageReferenceName);

        var additionalVariables = data.AdditionalVariables
            .ToDictionary(kvp => kvp.Key, kvp => MapFromPropertyValueToPropertyValueDto.Map(kvp.Value));

        return new AcquiredArtifactMapPackageVariableDataDto(actionPackageReferenceName, additionalVariables);
    }
}
