using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// What a step depends on, by id and version: a package from a feed or a Git resource.
/// </summary>
public abstract record DependencyIdentityDto(string Id, IVersion Version);
