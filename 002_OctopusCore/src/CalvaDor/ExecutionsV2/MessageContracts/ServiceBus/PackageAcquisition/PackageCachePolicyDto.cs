namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// Whether an acquisition may use the server's package cache.
/// </summary>
public enum PackageCachePolicyDto
{
    NeverCache,
    PermitCache
}
