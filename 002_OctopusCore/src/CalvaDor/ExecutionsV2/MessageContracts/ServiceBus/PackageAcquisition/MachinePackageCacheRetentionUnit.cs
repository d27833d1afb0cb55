namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The unit in which a package cache retention quantity is counted.
/// </summary>
public enum MachinePackageCacheRetentionUnit
{
    Day
}
