using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromAcquisitionTaskDataDtoToAcquisitionTaskData
{
    /// <summary>
    /// Each DTO entry adds exactly one entry to the matching collection on the new object. Two
    /// entries in yields two entries out, with nothing merged or dropped.
    /// </summary>
    public static AcquisitionTaskData Map(AcquisitionTaskDataDto dto)
    {
        var map = new AcquisitionTaskData();

        foreach (var acquiredArtifactMapPackageDataDto in dto.AcquiredArtifactMapPackageData)
        {
            // A missing VersionedPackage or StoredPackage on the DTO becomes null here instead of
            // failing. The qualified name selects the private nested class below.
            var versionedPackage = acquiredArtifactMapPackageDataDto.VersionedPackage is not null
                ? new MapFromAcquisitionTaskDataDtoToAcquisitionTaskData.VersionedPackage(
                    acquiredArtifactMapPackageDataDto.VersionedPackage.PackageId,
                    acquiredArtifactMapPackageDataDto.VersionedPackage.Version)
                : null;
            var stagedPackage = acquiredArtifactMapPackageDataDto.StoredPackage is not null
                ? MapFromStoredPackageDtoToExecutionsStoredPackage.Map(acquiredArtifactMapPackageDataDto.StoredPackage)
                : null;
            // The wrapper is built before its variable data exists. The inner loop then appends
            // one AcquiredArtifactMapPackageVariableData per DTO entry to the wrapper's own
            // collection, keeping DTO order.
            var acquiredArtifactMapPackageData = new AcquiredArtifactMapPackageData(versionedPackage, stagedPackage);
            foreach (var acquiredArtifactMapPackageVariableDataDto in acquiredArtifactMapPackageDataDto
                         .AcquiredArtifactMapPackageVariableData)
            {
                var actionPackageReferenceName =
                    MapFromActionPackageReferenceNameDtoToActionPackageReferenceName.Map(
                        acquiredArtifactMapPackageVariableDataDto.ActionPackageReferenceName);
                // Each DTO value's Value and IsSensitive are copied into a PropertyValue under the
                // same key. LINQ ToDictionary throws ArgumentException if a key repeats.
                var additionalVariables =
                    acquiredArtifactMapPackageVariableDataDto.AdditionalVariables.ToDictionary(kvp => kvp.Key,
                        kvp => new Octopus.Variables.PropertyValue(kvp.Value.Value, kvp.Value.IsSensitive));
                acquiredArtifactMapPackageData.AcquiredArtifactMapPackageVariableData.Add(
                    new AcquiredArtifactMapPackageVariableData(actionPackageReferenceName, additionalVariables));
            }

            map.AcquiredArtifactMapPackageData.Add(acquiredArtifactMapPackageData);
        }

        // Each registration DTO's staged package is rebuilt from PackageId, Version,
        // FullPathOnRemoteMachine, Hash and Size, then paired with its MachineId.
        foreach (var packageRegistrationDataDto in dto.PackageRegistrationData)
        {
            var stagedPackage = new Model.Planning.StagedPackage(
                packageRegistrationDataDto.StagedPackage.PackageId,
                packageRegistrationDataDto.StagedPackage.Version,
                packageRegistrationDataDto.StagedPackage.FullPathOnRemoteMachine,
                packageRegistrationDataDto.StagedPackage.Hash,
                packageRegistrationDataDto.StagedPackage.Size);

            map.PackageRegistrationData.Add(
                new PackageRegistrationData(
                    stagedPackage,
                    packageRegistrationDataDto.MachineId)
            );
        }

        // Artifact sets carry the same five-field staged package plus machine, targets, variables,
        // action references, execution id and machine name. These are passed positionally, so they
        // must stay in the constructor's order.
        foreach (var packageArtifactSetDataDto in dto.PackageArtifactSetData)
        {
            var stagedPackage = new Model.Planning.StagedPackage(
                packageArtifactSetDataDto.StagedPackage.PackageId,
                packageArtifactSetDataDto.StagedPackage.Version,
                packageArtifactSetDataDto.StagedPackage.FullPathOnRemoteMachine,
                packageArtifactSetDataDto.StagedPackage.Hash,
                packageArtifactSetDataDto.StagedPackage.Size);

            var additionalVariables =
                packageArtifactSetDataDto.AdditionalVariables.ToDictionary(kvp => kvp.Key,
                    kvp => new Octopus.Variables.PropertyValue(kvp.Value.Value, kvp.Value.IsSensitive));
            // The method group resolves to the single-item Map overload because the elements are
            // single DTOs. ToList materialises the mapped references at this point.
            var actionPackageReferences = packageArtifactSetDataDto.ActionPackageReferences.Select(MapFromActionPackageReferenceNameDtoToActionPackageReferenceName.Map).ToList();
            map.PackageArtifactSetData.Add(
                new PackageArtifactSetData(
                    stagedPackage,
                    packageArtifactSetDataDto.MachineId,
                    packageArtifactSetDataDto.DeploymentTargetIds,
                    additionalVariables,
                    actionPackageReferences,
                    packageArtifactSetDataDto.ExecutionId,
                    packageArtifactSetDataDto.MachineName));
        }

        return map;
    }

    /// <summary>
    /// An immutable IVersionedPackage that holds only the id and version read from the DTO. Because
    /// it is private, only this mapper creates it.
    /// </summary>
    private class VersionedPackage(string packageId, Octopus.Versioning.IVersion version) : Octopus.Core.Packages.IVersionedPackage
    {
        public string PackageId { get; } = packageId;
        public Octopus.Versioning.IVersion Version { get; } = version;
    }
}
