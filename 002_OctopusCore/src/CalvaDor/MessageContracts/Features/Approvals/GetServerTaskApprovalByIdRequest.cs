/*
 * Request message naming an approval by its id within a space, answered by
 * GetServerTaskApprovalByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ServerTaskApproval;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Approvals;

/// <summary>
/// Reads one server task approval by its id.
/// </summary>
[MessageContract]
public class GetServerTaskApprovalByIdRequest : IRequest<GetServerTaskApprovalByIdRequest, GetServerTaskApprovalByIdResponse>, ISpaceScoped
{
    /// <summary>
    /// For deserializers only: leaves both ids unset until the properties are filled, though both
    /// are marked Required.
    /// </summary>
    protected GetServerTaskApprovalByIdRequest()
    {
    }

    public GetServerTaskApprovalByIdRequest(SpaceId spaceId, ServerTaskApprovalId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ServerTaskApprovalId Id { get; set; } = default!;
}
