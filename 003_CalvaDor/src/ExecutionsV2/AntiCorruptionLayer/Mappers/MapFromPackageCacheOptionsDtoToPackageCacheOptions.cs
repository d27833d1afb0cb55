/*
 * Converts the message-contract package cache option into the orchestration enum with matching
 * member names.
 */
using CalvaDor.Orchestration.Targets.Common;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageCacheOptionsDtoToPackageCacheOptions
{
    public static PackageCacheOptions Map(
        MessageContracts.ServiceBus.PackageAcquisition.PackageCacheOptions packageCacheOptions)
    {
        // Only SkipPackageCache and AttemptToRetrievePackageFromCache are mapped; any other value,
        // including an undefined cast integer, throws NotSupportedException.
        return packageCacheOptions switch
        {
            MessageContracts.ServiceBus.PackageAcquisition.PackageCacheOptions.SkipPackageCache => PackageCacheOptions
                .SkipPackageCache,
            MessageContracts.ServiceBus.PackageAcquisition.PackageCacheOptions.AttemptToRetrievePackageFromCache => PackageCacheOptions
                .AttemptToRetrievePackageFromCache,
            _ => throw new NotSupportedException($"Unsupported PackageCacheOptions value: {packageCacheOptions}")
        };
    }
}
