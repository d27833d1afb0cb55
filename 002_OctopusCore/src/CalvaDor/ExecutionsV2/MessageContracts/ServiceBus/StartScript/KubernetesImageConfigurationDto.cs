using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;

/// <summary>
/// The image a Kubernetes script pod runs, and the feed (address and credentials) it is pulled from.
/// </summary>
public record KubernetesImageConfigurationDto(string Image, string? FeedUrl, string? FeedUsername, SensitiveString? FeedPassword);
