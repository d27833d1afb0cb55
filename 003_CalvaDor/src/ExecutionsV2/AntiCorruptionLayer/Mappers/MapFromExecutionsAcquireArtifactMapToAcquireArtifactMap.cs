/*
 * Converts an execution-side acquired artifact map into a freshly constructed core map of type
 * TTo, rebuilding each keyed collection by mapping its entries through the per-entry mappers, with
 * the two concrete subclasses fixing the type pair.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;


/// <summary>
/// Abstract so the package and Git resource variants can bind the type pair; the new() constraint
/// lets Map create the target itself.
/// </summary>
public abstract class MapFromExecutionsAcquireArtifactMapToAcquireArtifactMap<TFrom, TTo> where TFrom : AcquiredArtifactMap where TTo : Core.Model.Projects.AcquiredArtifactMap, new()
{
    public TTo Map(TFrom acquiredPackageMap)
    {
        var acquirePackageMap = new TTo();

        foreach (var (key, value) in acquiredPackageMap.StagedPackages)
        {
            acquirePackageMap.StagedPackages[key] = MapFromExecutionsStagedPackageToStagedPackage.Map(value);
        }

        foreach (var (key, value) in acquiredPackageMap.StagedPackagesByMachine)
        {
            // Each machine's set is rebuilt as a HashSet, so mapped packages that compare equal
            // collapse into one entry.
            var stagedPackages = new HashSet<Core.Packages.StagedPackage>(value.Select(MapFromExecutionsStagedPackageToStagedPackage.Map));
            acquirePackageMap.StagedPackagesByMachine[key] = stagedPackages;
        }

        foreach (var (key, value) in acquiredPackageMap.ServerPackages)
        {
            acquirePackageMap.ServerPackages[key] = MapFromExecutionsStoredPackageToStoredPackage.Map(value);
        }

        foreach (var (key, value) in acquiredPackageMap.ForgottenPackages)
        {
            acquirePackageMap.ForgottenPackages[key] = MapFromExecutionsStagedPackageToStagedPackage.Map(value);
        }

        foreach (var v in acquiredPackageMap.Variables)
        {
            acquirePackageMap.Variables.Add(v.DuplicateWithId());
        }

        foreach (var (key, value) in acquiredPackageMap.PackageAcquisitionInformation)
        {
            // ToList builds the mapped list eagerly instead of leaving a deferred query over the
            // source.
            var packageAcquisitionInformation = value.Select(MapFromExecutionsPackageAcquisitionInformationToPackageAcquisitionInformation.Map).ToList();

            acquirePackageMap.PackageAcquisitionInformation[key] = packageAcquisitionInformation;
        }

        return acquirePackageMap;
    }
}
