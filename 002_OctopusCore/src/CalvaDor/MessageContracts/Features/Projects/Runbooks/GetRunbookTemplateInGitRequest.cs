/*
 * Asks for a runbook's run template at a GitUnknownRef, scoped by space and project, and names
 * GetRunbookTemplateInGitResponse as its reply. It takes the same four values as
 * GetRunbookByIdInGitRequest.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Reads the run template of a runbook stored in Git, at a Git reference.
/// </summary>
[MessageContract]
public class GetRunbookTemplateInGitRequest : IRequest<GetRunbookTemplateInGitRequest, GetRunbookTemplateInGitResponse>, ISpaceScoped
{
    protected GetRunbookTemplateInGitRequest()
    {
    }

    /// <summary>
    /// The arguments come in this order: space, project, reference, then runbook id.
    /// </summary>
    public GetRunbookTemplateInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, RunbookId id)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
        Id = id;
    }

    /// <summary>
    /// null! leaves each value null until the public constructor or a setter assigns it.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;

    [Required]
    public RunbookId Id { get; set; } = null!;
}
