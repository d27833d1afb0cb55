/*
 * Converts an ExecutionsV2 staged package into the Core packages StagedPackage, using only its
 * package id, version and remote path.
 */
using Octopus.Core.Packages;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsStagedPackageToStagedPackage
    {
        public static StagedPackage Map(
            CalvaDor.ExecutionsV2.Model.Planning.StagedPackage stagedPackage)
        {
            // Hash and size are not carried here, though the DTO mapper passes both.
            return new StagedPackage(
                stagedPackage.PackageId,
                stagedPackage.Version,
                stagedPackage.FullPathOnRemoteMachine);
        }
    }
}
