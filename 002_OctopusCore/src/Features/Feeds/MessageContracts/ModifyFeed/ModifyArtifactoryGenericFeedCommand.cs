/*
 * Modify command for a generic Artifactory feed. It adds a repository address, a repository name,
 * an optional layout regex and optional credentials to the fields shared by ModifyFeedCommand. The
 * constructor forwards space, id, name and type to the base and sets the three feed-specific
 * strings. Username and Password are set only afterwards, through their setters.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;

[MessageContract]
public class ModifyArtifactoryGenericFeedCommand : ModifyFeedCommand, ICommand<ModifyArtifactoryGenericFeedCommand, ModifyFeedResponse>,
    ICommand
{
    protected ModifyArtifactoryGenericFeedCommand()
    {
    }

    public ModifyArtifactoryGenericFeedCommand(SpaceId? spaceId, FeedId id, string name, FeedType feedType, string feedUri, string repository,
        string layoutRegex)
        : base(spaceId, id, name, feedType)
    {
        FeedUri = feedUri;
        Repository = repository;
        LayoutRegex = layoutRegex;
    }

    [Required]
    [FeedUri]
    public string FeedUri { get; set; }

    [Required]
    public string Repository { get; set; }

    [Optional]
    public string? LayoutRegex { get; set; }

    [Optional]
    public string? Username { get; set; }

    /// <summary>
    /// Held as a SensitiveValue rather than a plain string, unlike Username.
    /// </summary>
    [Optional]
    public SensitiveValue? Password { get; set; }
}
