/*
 * Converts an AcquiredArtifactMap into an AcquiredGitResourceMapDto by rebuilding each of its
 * keyed collections as a new dictionary with the same keys and mapped values. Package acquisition
 * lists, staged, server and forgotten packages, and the per-machine staged sets each use a
 * per-item mapper, while Variables is passed through without mapping.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsAcquiredArtifactMapToAcquiredGitResourceMapDto
    {
        public static AcquiredGitResourceMapDto Map(AcquiredArtifactMap acquiredArtifactMap)
        {
            // Each value is mapped element by element and materialised with ToList, then cast so
            // the resulting dictionary is typed with ICollection values rather than List. An empty
            // list stays as an empty collection under its key.
            var packageAcquisitions = acquiredArtifactMap.PackageAcquisitionInformation
                                                         .ToDictionary(kvp => kvp.Key,
                                                                       kvp => (ICollection<PackageAcquisitionInformationDto>)
                                                                           kvp.Value.Select(MapFromExecutionsPackageAcquisitionInformationToPackageAcquisitionInformationDto.Map)
                                                                              .ToList());

            var stagedPackages = acquiredArtifactMap.StagedPackages
                                                    .ToDictionary(kvp => kvp.Key,
                                                                  kvp => MapFromExecutionsStagedPackageToStagedPackageDto.Map(kvp.Value));

            var serverPackages = acquiredArtifactMap.ServerPackages
                                                    .ToDictionary(kvp => kvp.Key,
                                                                  kvp => MapFromExecutionsStoredPackageToStoredPackageDto.Map(kvp.Value));

            // Each machine's staged packages become a HashSet of DTOs, so if two staged packages
            // map to DTOs that compare equal, only one of them is kept in that machine's set.
            var stagedPackagesByMachine = acquiredArtifactMap.StagedPackagesByMachine
                                                             .ToDictionary(kvp => kvp.Key,
                                                                           kvp => new HashSet<StagedPackageDto>(kvp.Value.Select(MapFromExecutionsStagedPackageToStagedPackageDto.Map)));

            var forgottenPackages = acquiredArtifactMap.ForgottenPackages
                                                       .ToDictionary(kvp => kvp.Key,
                                                                     kvp => MapFromExecutionsStagedPackageToStagedPackageDto.Map(kvp.Value));

            return new AcquiredGitResourceMapDto(
                stagedPackages,
                stagedPackagesByMachine,
                serverPackages,
                forgottenPackages,
                acquiredArtifactMap.Variables,
                packageAcquisitions);
        }
    }
}
