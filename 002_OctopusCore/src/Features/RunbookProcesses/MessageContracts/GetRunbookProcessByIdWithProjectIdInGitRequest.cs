/*
 * Request for one runbook process by id, project and space, read at a Git reference. All four
 * values are required, so the reference cannot be left empty.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessByIdWithProjectIdInGitRequest : IRequest<GetRunbookProcessByIdWithProjectIdInGitRequest, GetRunbookProcessByIdWithProjectIdInGitResponse>, ISpaceScoped
{
    protected GetRunbookProcessByIdWithProjectIdInGitRequest() { }

    public GetRunbookProcessByIdWithProjectIdInGitRequest(RunbookProcessId id, ProjectId projectId, SpaceId spaceId, GitUnknownRef gitRef)
    {
        Id = id;
        ProjectId = projectId;
        SpaceId = spaceId;
        GitRef = gitRef;
    }

    [Required]
    public RunbookProcessId Id { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// The reference is typed GitUnknownRef, so a caller can pass any reference without stating
    /// whether it is a branch, tag or commit.
    /// </summary>
    [Required]
    public GitUnknownRef GitRef { get; set; }
}
