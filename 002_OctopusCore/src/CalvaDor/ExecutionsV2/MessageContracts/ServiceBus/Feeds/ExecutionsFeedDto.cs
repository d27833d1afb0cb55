using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Feeds;

/// <summary>
/// A feed as execution messages carry it: its id and name, the credentials to read it and the
/// address packages are acquired from. A container registry feed carries more (see the deriving
/// records).
/// </summary>
public abstract record ExecutionsFeedDto(
    string Id,
    string Name,
    string Username,
    SensitiveString Password,
    string FeedUriForAcquisition);
