/*
 * Defines the space-scoped message for listing one project's runbooks; the IRequest generic
 * arguments tie it to its V2 response type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Lists by name the runbooks of one project, narrowed to the given ids.
/// </summary>
[MessageContract]
public class GetAllRunbooksByProjectRequestV2 : IRequest<GetAllRunbooksByProjectRequestV2, GetAllRunbooksByProjectResponseV2>, ISpaceScoped
{
    /// <summary>
    /// Protected, so code outside the type's hierarchy must use the constructor that sets both
    /// required ids.
    /// </summary>
    protected GetAllRunbooksByProjectRequestV2()
    {
    }

    public GetAllRunbooksByProjectRequestV2(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    /// <summary>
    /// Starts as an empty array, not null, so a request that sets no ids still carries an array.
    /// </summary>
    [Optional]
    public RunbookId[] Ids { get; set; } = [];
}
