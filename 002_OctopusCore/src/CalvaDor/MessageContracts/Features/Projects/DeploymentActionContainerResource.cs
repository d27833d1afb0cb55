using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The container an action runs in, as the API carries it: an image from a feed (the feed by id or
/// name), or an image built from a Git repository or from an inline Dockerfile.
/// </summary>
public class DeploymentActionContainerResource
{
    public string? Image { get; set; }

    public FeedIdOrName? FeedId { get; set; }

    public string? GitUrl { get; set; }

    public string? Dockerfile { get; set; }
}
