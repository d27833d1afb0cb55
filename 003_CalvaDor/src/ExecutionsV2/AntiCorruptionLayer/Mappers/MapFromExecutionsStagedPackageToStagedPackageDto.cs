/*
 * Converts an ExecutionsV2 staged package into the service bus StagedPackageDto, copying id,
 * version, remote path, hash and size positionally.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsStagedPackageToStagedPackageDto
    {
        public static StagedPackageDto Map(
            CalvaDor.ExecutionsV2.Model.Planning.StagedPackage stagedPackage)
        {
            // Unlike the domain StagedPackage mapper, this one includes hash and size, so message
            // consumers receive both.
            return new StagedPackageDto(
                stagedPackage.PackageId,
                stagedPackage.Version,
                stagedPackage.FullPathOnRemoteMachine,
                stagedPackage.Hash,
                stagedPackage.Size);
        }
    }
}
