namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// Whether a package sent to a machine may go as a delta against a version the machine already has.
/// </summary>
public enum DeltaCompressionOptions
{
    Enabled,
    Disabled
}
