using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Reads the run template of a runbook stored in the database: where the current user may run it, untenanted and per tenant.
/// </summary>
[MessageContract]
public class GetRunbookTemplateInDatabaseRequest : IRequest<GetRunbookTemplateInDatabaseRequest, GetRunbookTemplateInDatabaseResponse>, ISpaceScoped
{
    protected GetRunbookTemplateInDatabaseRequest()
    {
    }

    public GetRunbookTemplateInDatabaseRequest(SpaceId spaceId, RunbookId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public RunbookId Id { get; set; } = null!;
}
