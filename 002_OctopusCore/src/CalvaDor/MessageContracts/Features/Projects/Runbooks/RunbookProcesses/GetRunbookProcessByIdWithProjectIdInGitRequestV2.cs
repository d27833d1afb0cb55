/*
 * Request message typed through its IRequest arguments to get back
 * GetRunbookProcessByIdWithProjectIdInGitResponseV2, and marked as scoped to a space through
 * SpaceId.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

/// <summary>
/// Reads one runbook process of a project kept in Git, at the given reference, in the v2 resource shape.
/// </summary>
[MessageContract]
public class GetRunbookProcessByIdWithProjectIdInGitRequestV2 : IRequest<GetRunbookProcessByIdWithProjectIdInGitRequestV2, GetRunbookProcessByIdWithProjectIdInGitResponseV2>, ISpaceScoped
{
    /// <summary>
    /// This constructor is protected and takes no arguments, so serializers can build the message
    /// while callers must use the public constructor.
    /// </summary>
    protected GetRunbookProcessByIdWithProjectIdInGitRequestV2()
    {
    }

    /// <summary>
    /// Each argument fills the [Required] property of the same name, and nothing here checks them
    /// for null.
    /// </summary>
    public GetRunbookProcessByIdWithProjectIdInGitRequestV2(RunbookProcessId id, ProjectId projectId, SpaceId spaceId, GitUnknownRef gitRef)
    {
        Id = id;
        ProjectId = projectId;
        SpaceId = spaceId;
        GitRef = gitRef;
    }

    [Required]
    public RunbookProcessId Id { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = default!;
}
