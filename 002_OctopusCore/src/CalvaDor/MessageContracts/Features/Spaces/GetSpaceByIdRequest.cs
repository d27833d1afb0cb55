/*
 * Pairs a system-scoped request for one space with the response that wraps the space's resource.
 * The request's interface names the response type.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Gets one space by its id.
/// </summary>
[MessageContract]
public class GetSpaceByIdRequest : IRequest<GetSpaceByIdRequest, GetSpaceByIdResponse>, ISystemScoped
{
    protected GetSpaceByIdRequest()
    {
    }

    public GetSpaceByIdRequest(SpaceId id)
    {
        Id = id;
    }

    [Required]
    public SpaceId Id { get; set; } = default!;
}

[MessageContract]
public class GetSpaceByIdResponse
{
    /// <summary>
    /// There is no parameterless constructor, so the resource must be passed when the response is
    /// built.
    /// </summary>
    public GetSpaceByIdResponse(SpaceResource resource)
    {
        Resource = resource;
    }

    [Required]
    public SpaceResource Resource { get; set; }
}
