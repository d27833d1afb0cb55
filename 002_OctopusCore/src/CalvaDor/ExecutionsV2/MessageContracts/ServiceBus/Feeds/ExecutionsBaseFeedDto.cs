using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Feeds;

/// <summary>
/// A feed with nothing beyond what every feed has.
/// </summary>
public record ExecutionsBaseFeedDto(
    string Id,
    string Name,
    string Username,
    SensitiveString Password,
    string FeedUriForAcquisition) : ExecutionsFeedDto(Id, Name, Username, Password, FeedUriForAcquisition);
