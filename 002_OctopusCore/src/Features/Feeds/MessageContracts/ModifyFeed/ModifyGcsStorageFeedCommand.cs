/*
 * Modify command for a Google Cloud Storage feed. It carries a switch for using a service account
 * key, the key itself as a SensitiveValue, OIDC settings, an optional project and download retry
 * settings.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.GcsStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Packages;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;

[MessageContract]
public class ModifyGcsStorageFeedCommand : ModifyFeedCommand, ICommand<ModifyGcsStorageFeedCommand, ModifyFeedResponse>, ICommand
{
    protected ModifyGcsStorageFeedCommand()
    {
    }

    /// <summary>
    /// Only the key switch is set here. DownloadAttempts and DownloadRetryBackoffSeconds keep their
    /// defaults of 5 and 10 unless they are assigned.
    /// </summary>
    public ModifyGcsStorageFeedCommand(SpaceId? spaceId, FeedId id, string name, FeedType feedType, bool useServiceAccountKey)
        : base(spaceId, id, name, feedType)
    {
        UseServiceAccountKey = useServiceAccountKey;
    }

    [Required]
    public bool UseServiceAccountKey { get; set; }

    [Optional]
    public SensitiveValue? ServiceAccountJsonKey { get; set; }

    [Optional]
    public string? Project { get; set; }

    [Optional]
    public GcsOidcFeedAuthentication? OidcAuthentication { get; set; }

    /// <summary>
    /// Unlike the Docker command, the only upper bound is int.MaxValue.
    /// </summary>
    [Required]
    [Range(1, int.MaxValue)]
    public int DownloadAttempts { get; set; } = 5;

    [Required]
    [Range(0, int.MaxValue)]
    public int DownloadRetryBackoffSeconds { get; set; } = 10;
}
