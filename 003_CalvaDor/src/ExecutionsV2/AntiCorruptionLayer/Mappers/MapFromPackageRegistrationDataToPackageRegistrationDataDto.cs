/*
 * Converts package registration data into its DTO. The staged package goes through its own mapper,
 * and `MachineId` is copied unchanged.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageRegistrationDataToPackageRegistrationDataDto
{
    public static PackageRegistrationDataDto Map(PackageRegistrationData data)
    {
        return new PackageRegistrationDataDto(MapFromExecutionsStagedPackageToStagedPackageDto.Map(data.StagedPackage), data.MachineId);
    }
}
