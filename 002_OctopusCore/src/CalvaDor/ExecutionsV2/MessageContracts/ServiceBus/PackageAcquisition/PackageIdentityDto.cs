using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A package version and the feed it comes from.
/// </summary>
public record PackageIdentityDto(string Id, IVersion Version, string FeedId) : DependencyIdentityDto(Id, Version);
