/*
 * Event carrying a task Id and a reason, both as plain strings rather than ServerTaskId; both
 * properties are read-only and set by the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class TaskMarkedAsNewStateStateEvent : IEvent
    {
        public TaskMarkedAsNewStateStateEvent(string taskId,
            string reason
        )
        {
            TaskId = taskId;
            Reason = reason;
        }

        [Required]
        public string TaskId { get; }

        [Required]
        public string Reason { get; }
    }
}
