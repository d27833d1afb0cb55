namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// How a machine's package cache is kept: by the default rules, never cleaned, or kept for now.
/// </summary>
public enum MachinePackageCacheRetentionStrategy
{
    Default,
    Never,
    TemporarilyKeep
}
