/*
 * Converts the orchestration package cache option into the message-contract enum, the reverse of
 * the DTO-to-domain option mapper.
 */
using CalvaDor.Orchestration.Targets.Common;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageCacheOptionsToPackageCacheOptions
{
    public static MessageContracts.ServiceBus.PackageAcquisition.PackageCacheOptions Map(
        PackageCacheOptions packageCacheOptions)
    {
        // Both known members map by name, and any other value throws NotSupportedException rather
        // than being sent.
        return packageCacheOptions switch
        {
            PackageCacheOptions.SkipPackageCache => MessageContracts.ServiceBus.PackageAcquisition.PackageCacheOptions
                .SkipPackageCache,
            PackageCacheOptions.AttemptToRetrievePackageFromCache => MessageContracts.ServiceBus.PackageAcquisition
                .PackageCacheOptions.AttemptToRetrievePackageFromCache,
            _ => throw new NotSupportedException($"Unsupported PackageCacheOptions value: {packageCacheOptions}")
        };
    }
}
