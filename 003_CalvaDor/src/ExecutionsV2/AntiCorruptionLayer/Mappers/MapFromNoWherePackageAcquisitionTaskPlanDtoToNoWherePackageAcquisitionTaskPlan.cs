/*
 * Rebuilds a no-where package acquisition plan from its DTO by mapping the action package
 * references and the dependency identity. The plan accepts only a package identity.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromNoWherePackageAcquisitionTaskPlanDtoToNoWherePackageAcquisitionTaskPlan
{
    public static NoWherePackageAcquisitionTaskPlan Map(NoWherePackageAcquisitionTaskPlanDto dto)
    {
        var actionPackagesReferencesArray = MapFromActionPackageReferenceNameDtoToActionPackageReferenceName.Map(dto.ActionPackagesReferences);
        var dependencyIdentity = MapFromDependencyIdentityDtoToDependencyIdentity.Map(dto.DependencyIdentity);

        // The identity mapper can yield other identity kinds, so anything not a PackageIdentity
        // throws InvalidOperationException naming the actual type.
        if (dependencyIdentity is not PackageIdentity packageIdentity)
            throw new InvalidOperationException($"NoWherePackageAcquisitionTaskPlan requires PackageIdentity, but got {dependencyIdentity.GetType().Name}");

        return new NoWherePackageAcquisitionTaskPlan(packageIdentity, actionPackagesReferencesArray, dto.ForceDependencyDownload);
    }
}
