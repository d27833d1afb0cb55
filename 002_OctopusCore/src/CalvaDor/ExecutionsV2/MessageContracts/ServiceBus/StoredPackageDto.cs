using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A package version held in a package store: its file, the file's hash and size, and its
/// extension.
/// </summary>
public record StoredPackageDto(string PackageId, IVersion Version, string FullPath, string Hash, long Size, string FileExtension);
