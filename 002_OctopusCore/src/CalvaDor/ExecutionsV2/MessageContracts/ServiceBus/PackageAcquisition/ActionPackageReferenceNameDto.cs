namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// An action that needs a dependency, and which of its package references (by name and by
/// reference id) asks for it.
/// </summary>
public record ActionPackageReferenceNameDto(string ActionId, string? PackageReferenceName, string? PackageReferenceReferenceId);
