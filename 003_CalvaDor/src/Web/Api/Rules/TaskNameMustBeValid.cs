/*
 * Rejects user-queued tasks whose name is not in the built-in list of tasks users may queue, then
 * stamps the queue time and a default concurrency tag.
 */
using System;
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TaskNameMustBeValid : PersistenceRule<ServerTask, TaskResource>
    {
        public override string Description => "The task name must be one of: " + string.Join(", ", BuiltInTasks.TasksThatCanBeQueuedByUsers());

        protected override void AfterMapBeforeStore(ServerTask task, TaskResource resource, ISpecialRuleContext context)
        {
            if (!BuiltInTasks.TasksThatCanBeQueuedByUsers().Contains(task.Name))
                context.VetoResponse = ErrorResponse.BadRequest(Description);

            task.QueueTime = DateTimeOffset.UtcNow;
            // A blank tag becomes the task name, so, e.g., every Health task queued without a tag
            // shares the tag Health.
            if (string.IsNullOrWhiteSpace(task.ConcurrencyTag)) task.ConcurrencyTag = task.Name;
        }
    }
}
