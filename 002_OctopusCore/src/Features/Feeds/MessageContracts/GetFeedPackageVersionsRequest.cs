/*
 * Request for the versions of one package in one feed within a space. It carries optional
 * pre-release, release-notes, version range, pre-release tag and free-text filter settings, plus
 * Skip and Take paging. The constructor sets only the three identifying values, so every filter
 * keeps its default until it is assigned.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class GetFeedPackageVersionsRequest : IRequest<GetFeedPackageVersionsRequest, GetFeedPackageVersionsResponse>
{
    protected GetFeedPackageVersionsRequest()
    {
    }

    public GetFeedPackageVersionsRequest(PackageId packageId, FeedId id, SpaceId? spaceId)
    {
        PackageId = packageId;
        Id = id;
        SpaceId = spaceId;
    }

    [Required]
    public PackageId PackageId { get; set; }

    [Required]
    public FeedId Id { get; set; }

    /// <summary>
    /// Defaults to true, so pre-release versions are asked for unless a caller sets this to false;
    /// IncludeReleaseNotes defaults to false.
    /// </summary>
    [Optional]
    public bool IncludePreRelease { get; set; } = true;

    [Optional]
    public bool IncludeReleaseNotes { get; set; }

    [Optional]
    public string VersionRange { get; set; }

    [Optional]
    public string PreReleaseTag { get; set; }

    [Optional]
    public string Filter { get; set; }

    [Optional]
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    public int? Skip { get; set; }

    /// <summary>
    /// Nullable, so a request may leave the page size unspecified.
    /// </summary>
    [Optional]
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    public int? Take { get; set; }

    /// <summary>
    /// The space id, if omitted, the default will be used. This can only be omitted if the server is running in single space mode.
    /// </summary>
    [Required]
    public SpaceId? SpaceId { get; set; }
}
