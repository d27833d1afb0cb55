using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.Feeds.MessageContracts;

/// <summary>
/// Abstract base for feed creation; each registry or storage type supplies a concrete subclass
/// carrying its own address and credentials.
/// </summary>
[MessageContract]
public abstract class CreateFeedCommand : ICommand<CreateFeedCommand, CreateFeedResponse>
{
    /// <summary>
    /// Parameterless constructor left for deserialization; properties are filled afterwards.
    /// </summary>
    protected CreateFeedCommand()
    {
    }

    public CreateFeedCommand(SpaceId spaceId, string name, FeedType feedType)
    {
        SpaceId = spaceId;
        Name = name;
        FeedType = feedType;
    }

    /// <summary>
    /// The space id, if omitted, the default will be used. This can only be omitted if the server is running in single space mode.
    /// </summary>
    [Required]
    public SpaceId? SpaceId { get; set; }

    /// <summary>
    /// Capped at 44 characters and must be usable as a single path segment.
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

    /// <summary>
    /// Starts as an empty list, so an omitted value means no acquisition locations rather than
    /// null.
    /// </summary>
    [Optional]
    public virtual IList<PackageAcquisitionLocationResource> PackageAcquisitionLocationOptions { get; set; } = new List<PackageAcquisitionLocationResource>();

    [Optional]
    public SemanticVersion? ClientVersion { get; set; }
}
