namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A machine policy's package cache retention: the strategy and, where it overrides the default,
/// how many packages and versions to keep and in which units.
/// </summary>
public record MachinePackageCacheRetentionPolicyDto(
    MachinePackageCacheRetentionStrategy Strategy,
    int? QuantityOfPackagesToKeep,
    MachinePackageCacheRetentionUnit? PackageUnit,
    int? QuantityOfVersionsToKeep,
    MachinePackageCacheRetentionUnit? VersionUnit);
