namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// Whether an acquisition may take a package from a machine's package cache or must fetch it anew.
/// </summary>
public enum PackageCacheOptions
{
    SkipPackageCache,
    AttemptToRetrievePackageFromCache
}
