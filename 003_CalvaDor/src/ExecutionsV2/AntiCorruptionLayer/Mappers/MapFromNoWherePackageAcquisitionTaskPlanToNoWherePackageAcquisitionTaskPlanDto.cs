/*
 * Turns a no-where package acquisition plan into its DTO, mapping the dependency identity and
 * action package references through their mappers.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromNoWherePackageAcquisitionTaskPlanToNoWherePackageAcquisitionTaskPlanDto
{
    public static NoWherePackageAcquisitionTaskPlanDto Map(NoWherePackageAcquisitionTaskPlan noWhere)
    {
        var dependencyIdentityDto = MapFromDependencyIdentityToDependencyIdentityDto.Map(noWhere.DependencyIdentity);

        var actionPackagesReferencesArray = MapFromActionPackageReferenceNameToActionPackageReferenceNameDto.Map(noWhere.ActionPackagesReferences);

        // The force-download flag is copied unchanged beside the two mapped parts.
        return new NoWherePackageAcquisitionTaskPlanDto(dependencyIdentityDto, actionPackagesReferencesArray, noWhere.ForceDependencyDownload);
    }
}
