namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Who is responsible for one interruption of a task, and whether the current user holds or may
/// take that responsibility.
/// </summary>
public class InterruptionSummaryResource
{
    public string InterruptionId { get; set; } = default!;

    public string? ResponsibleUserId { get; set; }

    public string? ResponsibleUser { get; set; }

    public bool CanTakeResponsibility { get; set; }

    public bool HasResponsibility { get; set; }
}
