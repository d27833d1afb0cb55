/*
 * Modify command for a GitHub feed, adding a feed address, an optional username and password, and
 * download retry settings to the base modify fields.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;

[MessageContract]
public class ModifyGitHubFeedCommand : ModifyFeedCommand, ICommand<ModifyGitHubFeedCommand, ModifyFeedResponse>, ICommand
{
    protected ModifyGitHubFeedCommand()
    {
    }

    /// <summary>
    /// Sets the retry values from its arguments, replacing the defaults of 5 attempts and 10
    /// seconds.
    /// </summary>
    public ModifyGitHubFeedCommand(SpaceId? spaceId, FeedId id, string name, FeedType feedType, int downloadAttempts, int downloadRetryBackoffSeconds,
        string feedUri)
        : base(spaceId, id, name, feedType)
    {
        DownloadAttempts = downloadAttempts;
        DownloadRetryBackoffSeconds = downloadRetryBackoffSeconds;
        FeedUri = feedUri;
    }

    [Required]
    [FeedUri]
    public string FeedUri { get; set; }

    [Optional]
    public string? Username { get; set; }

    [Optional]
    public SensitiveValue? Password { get; set; }

    /// <summary>
    /// Must be at least 1. The backoff below may be 0 but not negative.
    /// </summary>
    [Required]
    [Range(1, int.MaxValue)]
    public int DownloadAttempts { get; set; } = 5;

    [Required]
    [Range(0, int.MaxValue)]
    public int DownloadRetryBackoffSeconds { get; set; } = 10;
}
