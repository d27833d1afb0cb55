/*
 * Pairs a container image name and tag with a feed's id or name.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

public record FeedImage(string ImageNameAndTag, string FeedIdOrName);
