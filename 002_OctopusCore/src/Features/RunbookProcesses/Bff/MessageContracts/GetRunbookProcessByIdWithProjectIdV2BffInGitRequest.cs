/*
 * Request message for reading a git-stored runbook process through its project. It carries an
 * unresolved git ref alongside the process, project and space ids.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class GetRunbookProcessByIdWithProjectIdV2BffInGitRequest : IRequest<GetRunbookProcessByIdWithProjectIdV2BffInGitRequest, GetRunbookProcessByIdWithProjectIdV2BffInGitResponse>,
    IRequestMessageContract
{
    protected GetRunbookProcessByIdWithProjectIdV2BffInGitRequest() { }

    public GetRunbookProcessByIdWithProjectIdV2BffInGitRequest(
        RunbookProcessId id,
        ProjectId projectId,
        SpaceId spaceId,
        GitUnknownRef gitRef)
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
    /// This ref is not yet concrete. The handler resolves it against ProjectId and builds the
    /// process's git id from the result.
    /// </summary>
    [Required]
    public GitUnknownRef GitRef { get; set; }
}
