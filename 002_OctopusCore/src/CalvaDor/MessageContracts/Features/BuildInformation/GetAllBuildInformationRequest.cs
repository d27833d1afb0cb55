using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.BuildInformation;

/// <summary>
/// Lists one page of the build information of a space: for one package, for package ids that
/// contain a text, or whose version contains the filter; optionally only each package's latest
/// version, and with or without the work items.
/// </summary>
[MessageContract]
public class GetAllBuildInformationRequest : IRequest<GetAllBuildInformationRequest, GetAllBuildInformationResponse>, ISpaceScoped, IOptionalPaginationRequest
{
    protected GetAllBuildInformationRequest()
    {
    }

    public GetAllBuildInformationRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Optional]
    public string? PackageId { get; set; }

    [Optional]
    public string? Filter { get; set; }

    [Optional]
    public string? PartialPackageId { get; set; }

    [Optional]
    public bool Latest { get; set; }

    [Optional]
    public bool IncludeWorkItems { get; set; }

    [Optional]
    public int? Skip { get; set; }

    [Optional]
    public int? Take { get; set; }
}
