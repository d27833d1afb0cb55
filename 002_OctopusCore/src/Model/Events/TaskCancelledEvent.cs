/*
 * Records that a user cancelled a task, linked to the task id.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Events
{
    public class TaskCancelledEvent : Event
    {
        public TaskCancelledEvent(string taskId, string userId)
        {
            RelatedDocumentIds.Add(taskId);
            UserId = userId.ToUserId();
        }
    }
}
