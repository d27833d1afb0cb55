/*
 * Converts the message-contract cache policy into the package cache policy, where the member names
 * differ.
 */
using Octopus.Core.Packages;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageCachePolicyDtoToPackageCachePolicy
{
    public static PackageCachePolicy Map(MessageContracts.ServiceBus.PackageAcquisition.PackageCachePolicyDto policy)
    {
        // NeverCache becomes BypassCache and PermitCache becomes UseCache; any other value throws
        // NotSupportedException naming the DTO type.
        return policy switch
        {
            MessageContracts.ServiceBus.PackageAcquisition.PackageCachePolicyDto.NeverCache => PackageCachePolicy.BypassCache,
            MessageContracts.ServiceBus.PackageAcquisition.PackageCachePolicyDto.PermitCache => PackageCachePolicy.UseCache,
            _ => throw new NotSupportedException($"Unsupported {nameof(MessageContracts.ServiceBus.PackageAcquisition.PackageCachePolicyDto)} value: {policy}")
        };
    }
}
