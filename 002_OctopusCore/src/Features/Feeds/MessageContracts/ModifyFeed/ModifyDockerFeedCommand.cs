/*
 * Modify command for a Docker registry feed. It adds a registry address, an optional API version
 * and registry path, optional credentials and download retry settings. It is also the base of the
 * Azure Container Registry command.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;

[MessageContract]
public class ModifyDockerFeedCommand : ModifyFeedCommand, ICommand<ModifyDockerFeedCommand, ModifyFeedResponse>, ICommand
{
    protected ModifyDockerFeedCommand()
    {
    }

    public ModifyDockerFeedCommand(SpaceId? spaceId, FeedId id, string name, FeedType feedType, int downloadAttempts, int downloadRetryBackoffSeconds,
        string feedUri)
        : base(spaceId, id, name, feedType)
    {
        DownloadAttempts = downloadAttempts;
        DownloadRetryBackoffSeconds = downloadRetryBackoffSeconds;
        FeedUri = feedUri;
    }

    [Optional]
    public string? ApiVersion { get; set; }

    [Optional]
    public string? RegistryPath { get; set; }

    [Required]
    [FeedUri]
    public string FeedUri { get; set; }

    [Optional]
    public string? Username { get; set; }

    [Optional]
    public SensitiveValue? Password { get; set; }

    /// <summary>
    /// Allows 1 to 5 attempts. The default of 5 holds only when the parameterless constructor is
    /// used, because the public constructor overwrites it.
    /// </summary>
    [Required]
    [Range(1, 5)]
    public int DownloadAttempts { get; set; } = 5;

    /// <summary>
    /// Allows up to 3600 seconds of backoff; zero is allowed.
    /// </summary>
    [Required]
    [Range(0, 3600)]
    public int DownloadRetryBackoffSeconds { get; set; } = 10;
}
