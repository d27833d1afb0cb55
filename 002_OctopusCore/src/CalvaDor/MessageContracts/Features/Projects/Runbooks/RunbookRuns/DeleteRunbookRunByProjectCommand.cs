using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// Deletes one runbook run, addressed under its project, with the documents that hang on it.
/// </summary>
[MessageContract]
public class DeleteRunbookRunByProjectCommand : ICommand<DeleteRunbookRunByProjectCommand, DeleteRunbookRunByProjectResponse>, ISpaceScoped
{
    protected DeleteRunbookRunByProjectCommand()
    {
    }

    public DeleteRunbookRunByProjectCommand(SpaceId spaceId, ProjectId projectId, RunbookRunId id)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public RunbookRunId Id { get; set; } = default!;
}
