/*
 * Asks for one runbook process by RunbookProcessId, together with its project and space, and
 * replies with GetRunbookProcessByIdWithProjectIdInDatabaseResponseV2.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

/// <summary>
/// Reads one runbook process of a project kept in the database, in the v2 resource shape.
/// </summary>
[MessageContract]
public class GetRunbookProcessByIdWithProjectIdInDatabaseRequestV2 : IRequest<GetRunbookProcessByIdWithProjectIdInDatabaseRequestV2, GetRunbookProcessByIdWithProjectIdInDatabaseResponseV2>, ISpaceScoped
{
    protected GetRunbookProcessByIdWithProjectIdInDatabaseRequestV2()
    {
    }

    /// <summary>
    /// Unlike most messages here, the constructor takes the process id first, then the project,
    /// then the space, and callers must pass them in that order.
    /// </summary>
    public GetRunbookProcessByIdWithProjectIdInDatabaseRequestV2(RunbookProcessId id, ProjectId projectId, SpaceId spaceId)
    {
        Id = id;
        ProjectId = projectId;
        SpaceId = spaceId;
    }

    /// <summary>
    /// default! leaves each id null until assigned.
    /// </summary>
    [Required]
    public RunbookProcessId Id { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public SpaceId SpaceId { get; set; } = default!;
}
