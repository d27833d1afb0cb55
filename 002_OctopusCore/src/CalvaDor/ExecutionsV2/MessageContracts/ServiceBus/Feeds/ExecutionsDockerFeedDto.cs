using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Feeds;

/// <summary>
/// A container registry feed: besides what every feed has, its registry path and its own address.
/// </summary>
public record ExecutionsDockerFeedDto(
    string Id,
    string Name,
    string Username,
    SensitiveString Password,
    string FeedUriForAcquisition,
    string RegistryPath,
    string FeedUri) : ExecutionsFeedDto(Id, Name, Username, Password, FeedUriForAcquisition);
