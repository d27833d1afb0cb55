namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A Git commit by its hash.
/// </summary>
public record GitCommitDto(string Value);
