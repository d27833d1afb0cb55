using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A package version staged on a remote machine, at its path there, with its hash and size when
/// known.
/// </summary>
public record StagedPackageDto(string PackageId, IVersion Version, string FullPathOnRemoteMachine, string? Hash, string? Size);
