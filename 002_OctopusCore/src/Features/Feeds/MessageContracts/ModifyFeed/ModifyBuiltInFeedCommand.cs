/*
 * Modify command for the built-in package feed, adding retention settings and a repository sync
 * switch to the base modify fields.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Packages;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;

[MessageContract]
public class ModifyBuiltInFeedCommand : ModifyFeedCommand, ICommand<ModifyBuiltInFeedCommand, ModifyFeedResponse>, ICommand
{
    protected ModifyBuiltInFeedCommand()
    {
    }

    public ModifyBuiltInFeedCommand(SpaceId? spaceId, FeedId id, string name, FeedType feedType, bool isBuiltInRepoSyncEnabled)
        : base(spaceId, id, name, feedType)
    {
        IsBuiltInRepoSyncEnabled = isBuiltInRepoSyncEnabled;
    }

    /// <summary>
    /// Null leaves the setting unset, because Range treats null as valid. When a value is given, it
    /// must be at least one day, so zero or a negative number fails.
    /// </summary>
    [Optional]
    [Range(1, int.MaxValue)]
    public int? DeleteUnreleasedPackagesAfterDays { get; set; }

    [Optional]
    public bool? DeletePackagesAssociatedWithReleases { get; set; }

    [Required]
    public bool IsBuiltInRepoSyncEnabled { get; set; }
}
