/*
 * Asks for one runbook of a project at a GitUnknownRef within a space and replies with
 * GetRunbookByIdInGitResponse. All four values are required, and the public constructor sets them
 * together.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Reads a runbook of a project by its id at a Git reference.
/// </summary>
[MessageContract]
public class GetRunbookByIdInGitRequest : IRequest<GetRunbookByIdInGitRequest, GetRunbookByIdInGitResponse>, ISpaceScoped
{
    protected GetRunbookByIdInGitRequest()
    {
    }

    /// <summary>
    /// The arguments come in this order: space, project, reference, then runbook id.
    /// </summary>
    public GetRunbookByIdInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, RunbookId id)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
        Id = id;
    }

    /// <summary>
    /// default! leaves each id null until assigned.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = default!;

    [Required]
    public RunbookId Id { get; set; } = default!;
}
