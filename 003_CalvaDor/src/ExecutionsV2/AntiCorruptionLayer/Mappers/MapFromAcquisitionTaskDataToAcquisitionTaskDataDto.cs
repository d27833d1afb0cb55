/*
 * Converts an AcquisitionTaskData into its DTO by running each of its three collections through a
 * per-item mapper, keeping item order.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromAcquisitionTaskDataToAcquisitionTaskDataDto
{
    public static AcquisitionTaskDataDto Map(AcquisitionTaskData data)
    {
        // ToList evaluates each mapping at this point. The DTO therefore holds finished lists
        // instead of deferred queries that would rerun the mappers on every enumeration.
        var acquiredArtifactMapPackageData = data.AcquiredArtifactMapPackageData
            .Select(MapFromAcquiredArtifactMapPackageDataToAcquiredArtifactMapPackageDataDto.Map)
            .ToList();
        var packageRegistrationData = data.PackageRegistrationData
            .Select(MapFromPackageRegistrationDataToPackageRegistrationDataDto.Map)
            .ToList();
        var packageArtifactSetData = data.PackageArtifactSetData
            .Select(MapFromPackageArtifactSetDataToPackageArtifactSetDataDto.Map)
            .ToList();

        // Constructor arguments are positional and must stay in the order the DTO declares.
        return new AcquisitionTaskDataDto(
            acquiredArtifactMapPackageData,
            packageRegistrationData,
            packageArtifactSetData
        );
    }
}
