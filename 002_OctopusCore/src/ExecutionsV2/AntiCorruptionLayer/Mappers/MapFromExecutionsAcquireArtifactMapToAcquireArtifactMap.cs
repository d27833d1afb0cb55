/*
 * Base class for mappers that turn an acquired-artifact map DTO into a fresh domain map of the
 * matching type, which the new() constraint lets it construct. Staged, per-machine staged, server
 * and forgotten packages, variables and package acquisition information are each copied entry by
 * entry through per-item mappers.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public abstract class MapFromExecutionsAcquireArtifactMapToAcquireArtifactMap<TFrom, TTo>
    where TFrom : AcquiredArtifactMapDto
    where TTo : AcquiredArtifactMap, new()
{
    public TTo Map(TFrom acquiredPackageMap)
    {
        var to = new TTo();

        // Entries are written by indexer rather than Add, so a key already present in the new map
        // would be replaced rather than rejected. Keys stay as the DTO's step id strings.
        foreach (var (stepIdString, stagedPackageDto) in acquiredPackageMap.StagedPackages)
            to.StagedPackages[stepIdString] = MapFromStagedPackageDtoToStagedPackage.Map(stagedPackageDto);

        // Each machine's staged package DTOs are mapped one by one, and the results are passed to
        // a new collection whose type is set by StagedPackagesByMachine.
        foreach (var (stepIdString, machineStagedPackageDtos) in acquiredPackageMap.StagedPackagesByMachine)
            to.StagedPackagesByMachine[stepIdString] = new(machineStagedPackageDtos.Select(MapFromStagedPackageDtoToStagedPackage.Map));

        foreach (var (stepIdString, serverPackageDto) in acquiredPackageMap.ServerPackages)
            to.ServerPackages[stepIdString] = MapFromStoredPackageDtoToStoredPackage.Map(serverPackageDto);

        foreach (var (stepIdString, forgottenPackageDto) in acquiredPackageMap.ForgottenPackages)
            to.ForgottenPackages[stepIdString] = MapFromStagedPackageDtoToStagedPackage.Map(forgottenPackageDto);

        foreach (var variableDeclaration in acquiredPackageMap.Variables)
        {
            // Each variable declaration is added as the result of DuplicateWithId, called with a
            // callback that changes nothing.
            to.Variables.Add(variableDeclaration.DuplicateWithId(_ => { }));
        }
        
        // Each action id's acquisition information becomes its own list, mapped item by item in
        // DTO order.
        foreach (var (stepDeploymentActionId, packageAcquisitionInformationDtos) in acquiredPackageMap.PackageAcquisitionInformation)
            to.PackageAcquisitionInformation[stepDeploymentActionId] = packageAcquisitionInformationDtos.Select(MapFromPackageAcquisitionInformationDtoToPackageAcquisitionInformation.Map).ToList();

        return to;
    }
}
