/*
 * Builds a "Ran task" audit event referencing the task's description and id when a server task is
 * created. It returns null for any other model or event category.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TaskAuditRule : ICustomAuditRule
    {
        public string Description => "Tasks being created will create an event for auditing purposes.";

        public EventBuilder FormatAuditEvent(object model, EventCategory category)
        {
            var task = model as ServerTask;
            if (task == null) return null;
            if (category == EventCategory.Created)
            {
                return Event.Build(EventCategory.Created, task.SpaceId)
                    .Append($"Ran task ")
                    .AppendReference(task.Description, task.Id);
            }

            return null;
        }
    }
}
