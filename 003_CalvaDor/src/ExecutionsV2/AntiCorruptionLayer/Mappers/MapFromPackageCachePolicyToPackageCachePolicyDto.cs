/*
 * Converts a package cache policy into the message-contract policy, the reverse of the
 * DTO-to-policy mapper.
 */
using Octopus.Core.Packages;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageCachePolicyToPackageCachePolicyDto
{
    public static MessageContracts.ServiceBus.PackageAcquisition.PackageCachePolicyDto Map(PackageCachePolicy policy)
    {
        // BypassCache becomes NeverCache and UseCache becomes PermitCache; other values throw
        // NotSupportedException.
        return policy switch
        {
            PackageCachePolicy.BypassCache => MessageContracts.ServiceBus.PackageAcquisition.PackageCachePolicyDto.NeverCache,
            PackageCachePolicy.UseCache => MessageContracts.ServiceBus.PackageAcquisition.PackageCachePolicyDto.PermitCache,
            _ => throw new NotSupportedException($"Unsupported {nameof(PackageCachePolicy)} value: {policy}")
        };
    }
}
