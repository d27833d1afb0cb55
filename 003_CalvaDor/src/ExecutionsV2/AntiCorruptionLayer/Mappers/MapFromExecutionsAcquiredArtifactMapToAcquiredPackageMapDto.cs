/*
 * Flattens an execution-side acquired artifact map into an AcquiredPackageMapDto, building a new
 * dictionary per collection with the DTO mappers and passing Variables through unmapped.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromExecutionsAcquiredArtifactMapToAcquiredPackageMapDto
{
    public static AcquiredPackageMapDto Map(AcquiredArtifactMap acquiredArtifactMap)
    {
        // The cast to ICollection makes ToDictionary infer the value type the DTO constructor
        // takes; a bare List would infer a List-valued dictionary instead.
        var packageAcquisitionInformation = acquiredArtifactMap.PackageAcquisitionInformation
            .ToDictionary(kvp => kvp.Key, kvp => (ICollection<PackageAcquisitionInformationDto>) kvp.Value.Select(MapFromExecutionsPackageAcquisitionInformationToPackageAcquisitionInformationDto.Map).ToList());

        var stagedPackages = acquiredArtifactMap.StagedPackages.ToDictionary(kvp => kvp.Key, kvp => MapFromExecutionsStagedPackageToStagedPackageDto.Map(kvp.Value));

        var serverPackages = acquiredArtifactMap.ServerPackages
            .ToDictionary(kvp => kvp.Key, kvp => MapFromExecutionsStoredPackageToStoredPackageDto.Map(kvp.Value));
        
        // Per-machine packages become a HashSet of DTOs, so entries that compare equal after
        // mapping are kept once.
        var stagedPackagesByMachine = acquiredArtifactMap.StagedPackagesByMachine.ToDictionary(kvp => kvp.Key, kvp => new HashSet<StagedPackageDto>(kvp.Value.Select(MapFromExecutionsStagedPackageToStagedPackageDto.Map)));
        var forgottenPackages = acquiredArtifactMap.ForgottenPackages.ToDictionary(kvp => kvp.Key, kvp => MapFromExecutionsStagedPackageToStagedPackageDto.Map(kvp.Value));

        // Variables go in as the source collection itself, without the per-item duplication the
        // core-model mapper does.
        return new AcquiredPackageMapDto(stagedPackages, stagedPackagesByMachine, serverPackages, forgottenPackages, acquiredArtifactMap.Variables, packageAcquisitionInformation);
    }
}
