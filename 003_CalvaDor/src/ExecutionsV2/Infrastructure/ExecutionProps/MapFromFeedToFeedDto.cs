using System;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.NuGet;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

/// <summary>
/// Maps a stored feed to the feed description the executions use.
/// </summary>
public static class MapFromFeedToFeedDto
{
    /// <summary>
    /// The Uri, Username and Password are read by the FeedDto itself; a feed that has no Uri fails
    /// only when its Uri is used.
    /// </summary>
    public static FeedDto Map(Feed feed)
        => new(feed.Id,
            feed.Name,
            feed.FeedType,
            () => feed is IFeedWithUri feedWithUri
                ? feedWithUri.FeedUri
                : throw new InvalidOperationException($"The feed {feed.Id} ({feed.FeedType}) has no Uri."),
            () => feed.Username!,
            () => feed.Password!,
            feed);
}
