/*
 * Copies a core-model acquired artifact map into a newly constructed execution-model map of the
 * subtype chosen by the concrete subclass. Each collection is converted entry by entry under its
 * original keys. Variables are duplicated with DuplicateWithId rather than shared.
 */
using System.Linq;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public abstract class MapFromAcquiredArtifactMapToExecutionsAcquiredArtifactMap<TFrom, TTo>
    where TFrom : Octopus.Core.Model.Projects.AcquiredArtifactMap
    where TTo : CalvaDor.ExecutionsV2.Model.Planning.AcquiredArtifactMap, new()
{
    public TTo Map(TFrom acquiredArtifactMap)
    {
        // TTo's parameterless constructor must leave all six collections initialised, because the
        // loops below only index into them or add to them.
        var executionAcquiredPackageMap = new TTo();

        foreach (var (key, stagedPackage) in acquiredArtifactMap.StagedPackages)
        {
            executionAcquiredPackageMap.StagedPackages[key] = MapFromStagedPackageToExecutionsStagedPackage.Map(stagedPackage);
        }

        foreach (var (machineName, stagedPackages) in acquiredArtifactMap.StagedPackagesByMachine)
        {
            // ToHashSet keeps one entry for mapped packages that compare equal, so a machine's set
            // can end up smaller than its source.
            var executionStagedPackages = stagedPackages
                .Select(MapFromStagedPackageToExecutionsStagedPackage.Map)
                .ToHashSet();
            executionAcquiredPackageMap.StagedPackagesByMachine[machineName] = executionStagedPackages;
        }

        foreach (var (key, serverPackage) in acquiredArtifactMap.ServerPackages)
        {
            executionAcquiredPackageMap.ServerPackages[key] = MapFromStoredPackageToExecutionsStoredPackage.Map(serverPackage);
        }

        // Forgotten packages go through the staged package mapper, not the stored package mapper.
        foreach (var (key, forgottenPackage) in acquiredArtifactMap.ForgottenPackages)
        {
            executionAcquiredPackageMap.ForgottenPackages[key] = MapFromStagedPackageToExecutionsStagedPackage.Map(forgottenPackage);
        }

        foreach (var variable in acquiredArtifactMap.Variables)
        {
            executionAcquiredPackageMap.Variables.Add(variable.DuplicateWithId());
        }

        foreach (var (key, packageAcquisitionInformation) in acquiredArtifactMap.PackageAcquisitionInformation)
        {
            var executionPackageAcquisitionInformation = packageAcquisitionInformation
                .Select(MapFromPackageAcquisitionInformationToExecutionsPackageAcquisitionInformation.Map)
                .ToList();
            executionAcquiredPackageMap.PackageAcquisitionInformation[key] = executionPackageAcquisitionInformation;
        }

        return executionAcquiredPackageMap;
    }
}
