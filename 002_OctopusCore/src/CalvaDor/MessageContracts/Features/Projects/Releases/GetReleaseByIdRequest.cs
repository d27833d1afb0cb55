/*
 * Asks for one release by id within a space, with both values set by the constructor, and names
 * GetReleaseByIdResponse as its reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Reads one release of a space by its id.
/// </summary>
[MessageContract]
public class GetReleaseByIdRequest : IRequest<GetReleaseByIdRequest, GetReleaseByIdResponse>, ISpaceScoped
{
    protected GetReleaseByIdRequest()
    {
    }

    public GetReleaseByIdRequest(SpaceId spaceId, ReleaseId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    /// <summary>
    /// default! leaves both ids null until assigned; the Required attributes flag them for
    /// validation.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ReleaseId Id { get; set; } = default!;
}
