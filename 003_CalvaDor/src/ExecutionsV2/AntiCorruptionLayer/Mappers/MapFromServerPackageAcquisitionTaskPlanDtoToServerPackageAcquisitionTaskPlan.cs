/*
 * Converts a server package acquisition plan DTO back into the orchestration plan. The dependency
 * identity and the action package references each go through their own mapper, and
 * `ForceDependencyDownload` is copied unchanged.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromServerPackageAcquisitionTaskPlanDtoToServerPackageAcquisitionTaskPlan
{
    public static ServerPackageAcquisitionTaskPlan Map(ServerPackageAcquisitionTaskPlanDto dto)
    {
        var actionPackagesReferences = MapFromActionPackageReferenceNameDtoToActionPackageReferenceName.Map(dto.ActionPackagesReferences);
        
        return new ServerPackageAcquisitionTaskPlan(
            MapFromDependencyIdentityDtoToDependencyIdentity.Map(dto.DependencyIdentity),
            actionPackagesReferences,
            dto.ForceDependencyDownload);
    }
}
