/*
 * Builds a core staged package from its DTO by copying the package id, the version and the full
 * path on the remote machine.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromStagedPackageDtoToStagedPackage
{
    public static StagedPackage Map(StagedPackageDto stagedPackageDto)
    {
        return new StagedPackage(
            stagedPackageDto.PackageId,
            stagedPackageDto.Version,
            stagedPackageDto.FullPathOnRemoteMachine);
    }
}
