/*
 * Copies a core staged package's id, version and remote path into the planning `StagedPackage`.
 */
using CalvaDor.ExecutionsV2.Model.Planning;
using CoreModelStagedPackage = Octopus.Core.Packages.StagedPackage;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromStagedPackageToExecutionsStagedPackage
{
    public static StagedPackage Map(CoreModelStagedPackage stagedPackage)
    {
        // The two trailing constructor arguments are always passed as null by this mapper.
        return new StagedPackage(stagedPackage.PackageId, stagedPackage.Version, stagedPackage.FullPathOnRemoteMachine,
            null, null);
    }
}
