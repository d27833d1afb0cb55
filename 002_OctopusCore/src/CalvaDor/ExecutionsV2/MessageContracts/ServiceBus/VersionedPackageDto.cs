using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A package id and version.
/// </summary>
public record VersionedPackageDto(string PackageId, IVersion Version);
