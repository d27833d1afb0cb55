/*
 * Rebuilds a machine package acquisition task plan from its DTO. Each nested value (dependency,
 * package references, machine, connectivity, delta compression, cache options, context and
 * retention policy) goes through its own mapper. The flags and the free disk space percentage are
 * copied unchanged. The twelve arguments are positional, so their order must match the
 * MachinePackageAcquisitionTaskPlan constructor.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachinePackageAcquisitionTaskPlanDtoToMachinePackageAcquisitionTaskPlan
{
    public static MachinePackageAcquisitionTaskPlan Map(MachinePackageAcquisitionTaskPlanDto dto)
    {
        var actionPackagesReferences = MapFromActionPackageReferenceNameDtoToActionPackageReferenceName.Map(
            dto.ActionPackagesReferences);
        // The retention policy mapper can return null, for a null DTO or an unrecognised strategy.
        // It can also throw, for a Quantities strategy that lacks either unit.
        return new MachinePackageAcquisitionTaskPlan(
            MapFromDependencyIdentityDtoToDependencyIdentity.Map(dto.DependencyIdentity),
            actionPackagesReferences,
            dto.ForceDependencyDownload,
            MapFromMachineRequiringPackageDtoToMachineRequiringPackage.Map(dto.RequiredOnMachine),
            MapFromDeploymentConnectivityPolicyDtoToExecutionsDeploymentConnectivityPolicy.Map(dto.ConnectivityPolicy),
            dto.DownloadOnMachine,
            dto.CalamariOnDeploymentTarget,
            MapFromDeltaCompressionOptionsDtoToDeltaCompressionOptions.Map(dto.DeltaCompressionOptions),
            MapFromPackageCacheOptionsDtoToPackageCacheOptions.Map(dto.PackageCacheOptions),
            MapFromPackageAcquisitionContextDtoToPackageAcquisitionContext.Map(dto.Context),
            dto.PackageRetentionPercentFreeDiskSpaceRequired,
            MapFromMachinePackageCacheRetentionPolicyDtoToMachinePackageCacheRetentionPolicy.Map(dto.MachinePackageCacheRetentionPolicy)
        );
    }
}
