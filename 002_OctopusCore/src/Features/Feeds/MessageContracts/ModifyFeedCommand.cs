/*
 * Base modify command holding the fields that every feed type shares: space, feed id, name,
 * optional slug, feed type, package acquisition locations and client version. Typed commands, such
 * as the Docker and GitHub ones, derive from it and pass the first four values through this
 * constructor.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class ModifyFeedCommand : ICommand<ModifyFeedCommand, ModifyFeedResponse>
{
    protected ModifyFeedCommand()
    {
    }

    public ModifyFeedCommand(SpaceId? spaceId, FeedId id, string name, FeedType feedType)
    {
        Id = id;
        SpaceId = spaceId;
        Name = name;
        FeedType = feedType;
    }

    [Required]
    public SpaceId? SpaceId { get; set; }

    [Required]
    public FeedId Id { get; set; }

    /// <summary>
    /// Must be at most 44 characters and must pass the path segment check.
    /// </summary>
    [Required]
    [StringLength(44)]
    [PathSegment]
    public string Name { get; set; }

    [Optional]
    [Slug]
    public string? Slug { get; set; }

    [Required]
    public FeedType FeedType { get; set; }

    [Optional]
    public virtual IList<PackageAcquisitionLocationResource> PackageAcquisitionLocationOptions { get; set; } = new List<PackageAcquisitionLocationResource>();

    [Optional]
    public SemanticVersion? ClientVersion { get; set; }
}
