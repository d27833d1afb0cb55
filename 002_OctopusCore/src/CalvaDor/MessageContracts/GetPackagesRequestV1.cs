using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts;

/// <summary>
/// Lists packages of a feed: a search by one package id (or a partial match), or the latest
/// version of each of a list of package ids. Options left unset take the handler's defaults.
/// </summary>
[MessageContract]
public class GetPackagesRequestV1 : IRequest<GetPackagesRequestV1, GetPackagesResponseV1>, ISpaceScoped
{
    protected GetPackagesRequestV1()
    {
    }

    public GetPackagesRequestV1(SpaceId spaceId, FeedId feedId)
    {
        SpaceId = spaceId;
        FeedId = feedId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public FeedId FeedId { get; set; } = default!;

    public string? PackageId { get; set; }

    public string[] PackageIds { get; set; } = [];

    public bool? PartialMatch { get; set; }

    public bool? IncludeMultipleVersions { get; set; }

    public bool? IncludeNotes { get; set; }

    public bool? IncludeWorkItems { get; set; }

    public bool? IncludePreRelease { get; set; }

    public string? PreReleaseTag { get; set; }

    public string? VersionRange { get; set; }

    public int? Take { get; set; }

    public bool? DescriptionsOptional { get; set; }
}

[MessageContract]
public class GetPackagesResponseV1
{
    public GetPackagesResponseV1(PackageResource[] packages)
    {
        Packages = packages;
    }

    [Required]
    public PackageResource[] Packages { get; set; }
}
