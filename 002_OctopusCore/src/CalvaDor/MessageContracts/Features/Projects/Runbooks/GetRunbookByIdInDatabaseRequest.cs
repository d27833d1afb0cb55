using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Reads a runbook kept in the database by its id; a project given in the route must be the runbook's own.
/// </summary>
[MessageContract]
public class GetRunbookByIdInDatabaseRequest : IRequest<GetRunbookByIdInDatabaseRequest, GetRunbookByIdInDatabaseResponse>, ISpaceScoped
{
    protected GetRunbookByIdInDatabaseRequest()
    {
    }

    public GetRunbookByIdInDatabaseRequest(SpaceId spaceId, RunbookId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public RunbookId Id { get; set; } = default!;

    [Optional]
    public ProjectId? ProjectId { get; set; }
}
