using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Feeds;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The container an action runs in: its image, the feed the image comes from (none for the
/// default) and the options given to the container runtime.
/// </summary>
public record ActionContainerDetailsDto(string Image, ExecutionsFeedDto? Feed, string Options);
