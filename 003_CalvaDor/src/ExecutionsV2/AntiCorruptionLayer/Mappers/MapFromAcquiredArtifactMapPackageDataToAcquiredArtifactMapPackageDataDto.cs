/*
 * Converts acquired artifact map package data into its message DTO. The versioned and stored
 * packages are each mapped only when present and stay null otherwise, and each variable data entry
 * is mapped in order into a new list.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromAcquiredArtifactMapPackageDataToAcquiredArtifactMapPackageDataDto
{
    public static AcquiredArtifactMapPackageDataDto Map(AcquiredArtifactMapPackageData data)
    {
        var versionedPackage = data.VersionedPackage is not null ? MapFromVersionedPackageToVersionedPackageDto.Map(data.VersionedPackage) : null;

        var storedPackage =
            data.StoredPackage is not null ? MapFromExecutionsStoredPackageToStoredPackageDto.Map(data.StoredPackage) : null;

        // An empty source yields an empty list, not null.
        var artifactMapVariableData = data.AcquiredArtifactMapPackageVariableData
            .Select(MapFromAcquiredArtifactMapPackageVariableDataToAcquiredArtifactMapPackageVariableDataDto.Map)
            .ToList();

        return new AcquiredArtifactMapPackageDataDto(versionedPackage, storedPackage, artifactMapVariableData);
    }
}
