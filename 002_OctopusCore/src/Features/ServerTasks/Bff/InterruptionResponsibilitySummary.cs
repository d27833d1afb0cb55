/*
 * Holds, for one interruption on a server task, whether responsibility for it is held and whether
 * it can be taken, with the ResponsibleUserId and ResponsibleUser strings. The constructor sets
 * every property, and each stays settable afterwards.
 */
namespace Octopus.Core.Features.ServerTasks.Bff;

public class InterruptionResponsibilitySummary
{
    public InterruptionResponsibilitySummary(string id, string taskId, bool hasResponsibility, bool canTakeResponsibility, string responsibleUserId, string responsibleUser)
    {
        Id = id;
        TaskId = taskId;
        HasResponsibility = hasResponsibility;
        CanTakeResponsibility = canTakeResponsibility;
        ResponsibleUserId = responsibleUserId;
        ResponsibleUser = responsibleUser;
    }

    public string Id { get; set; }

    public string TaskId { get; set; }

    public bool HasResponsibility { get; set; }

    public bool CanTakeResponsibility { get; set; }

    public string ResponsibleUserId { get; set; }

    public string ResponsibleUser { get; set; }
}
