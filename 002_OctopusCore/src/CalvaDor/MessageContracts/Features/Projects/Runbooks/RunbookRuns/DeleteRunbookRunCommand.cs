using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// Deletes one runbook run of a space, with the documents that hang on it.
/// </summary>
[MessageContract]
public class DeleteRunbookRunCommand : ICommand<DeleteRunbookRunCommand, DeleteRunbookRunResponse>, ISpaceScoped
{
    protected DeleteRunbookRunCommand()
    {
    }

    public DeleteRunbookRunCommand(SpaceId spaceId, RunbookRunId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public RunbookRunId Id { get; set; } = default!;
}
