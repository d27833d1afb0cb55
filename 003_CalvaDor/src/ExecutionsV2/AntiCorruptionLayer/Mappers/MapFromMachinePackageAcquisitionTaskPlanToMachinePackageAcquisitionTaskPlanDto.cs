/*
 * Converts a machine package acquisition task plan into its DTO, mirroring the DTO-to-plan mapper.
 * Each nested value goes through the matching to-DTO mapper, and the scalar settings are copied.
 * The twelve constructor arguments are positional, so both directions must stay in the same order
 * for a value to survive a round trip.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachinePackageAcquisitionTaskPlanToMachinePackageAcquisitionTaskPlanDto
{
    public static MachinePackageAcquisitionTaskPlanDto Map(MachinePackageAcquisitionTaskPlan machine)
    {
        // The dependency and package references are mapped before the constructor call only to
        // keep that call readable; neither depends on the other.
        var dependency = MapFromDependencyIdentityToDependencyIdentityDto.Map(machine.DependencyIdentity);
        var actionPackagesReferences =
            MapFromActionPackageReferenceNameToActionPackageReferenceNameDto.Map(machine.ActionPackagesReferences);

        return new MachinePackageAcquisitionTaskPlanDto(
            dependency,
            actionPackagesReferences,
            machine.ForceDependencyDownload,
            MapFromMachineRequiringPackageToMachineRequiringPackageDto.Map(machine.RequiredOnMachine),
            MapFromExecutionsDeploymentConnectivityPolicyToDeploymentConnectivityPolicyDto.Map(machine.ConnectivityPolicy),
            machine.DownloadOnMachine,
            machine.CalamariOnDeploymentTarget,
            MapFromDeltaCompressionOptionsToDeltaCompressionOptions.Map(machine.DeltaCompressionOptions),
            MapFromPackageCacheOptionsToPackageCacheOptions.Map(machine.PackageCacheOptions),
            MapFromPackageAcquisitionContextToPackageAcquisitionContextDto.Map(machine.Context),
            machine.PackageRetentionPercentFreeDiskSpaceRequired,
            MapFromMachinePackageCacheRetentionPolicyToMachinePackageCacheRetentionPolicyDto.Map(machine.MachinePackageCacheRetentionPolicy)
        );
    }
}
