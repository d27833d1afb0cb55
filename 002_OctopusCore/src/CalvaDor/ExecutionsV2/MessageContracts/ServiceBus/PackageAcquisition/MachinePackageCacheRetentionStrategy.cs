namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// How a machine's package cache is kept: by the default rules, by the free space left, or by quantities of packages and versions.
/// </summary>
public enum MachinePackageCacheRetentionStrategy
{
    Default,
    FreeSpace,
    Quantities
}
