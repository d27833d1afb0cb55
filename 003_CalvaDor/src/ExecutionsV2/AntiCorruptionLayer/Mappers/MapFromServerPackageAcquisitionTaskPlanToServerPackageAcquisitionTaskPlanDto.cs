/*
 * Converts a server package acquisition plan into its DTO. The dependency identity and the action
 * package references are mapped separately before construction, and the force-download flag is
 * copied, mirroring the DTO-to-plan mapper.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromServerPackageAcquisitionTaskPlanToServerPackageAcquisitionTaskPlanDto
{
    public static ServerPackageAcquisitionTaskPlanDto Map(ServerPackageAcquisitionTaskPlan server)
    {
        var dependencyIdentity = MapFromDependencyIdentityToDependencyIdentityDto.Map(server.DependencyIdentity);
        var actionPackagesReferences = MapFromActionPackageReferenceNameToActionPackageReferenceNameDto.Map(server.ActionPackagesReferences);
        
        return new ServerPackageAcquisitionTaskPlanDto(dependencyIdentity, actionPackagesReferences, server.ForceDependencyDownload);
    }
}
