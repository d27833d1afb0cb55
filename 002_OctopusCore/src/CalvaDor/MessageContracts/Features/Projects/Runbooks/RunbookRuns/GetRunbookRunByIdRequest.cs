/*
 * Asks for one runbook run by RunbookRunId within a space and names GetRunbookRunByIdResponse as
 * its reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// Reads one runbook run of a space by its id.
/// </summary>
[MessageContract]
public class GetRunbookRunByIdRequest : IRequest<GetRunbookRunByIdRequest, GetRunbookRunByIdResponse>, ISpaceScoped
{
    protected GetRunbookRunByIdRequest()
    {
    }

    public GetRunbookRunByIdRequest(SpaceId spaceId, RunbookRunId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    /// <summary>
    /// default! leaves both ids null until the constructor or a setter assigns them.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public RunbookRunId Id { get; set; } = default!;
}
