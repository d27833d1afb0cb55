/*
 * Vetoes a server task whose name is not in the list of built-in tasks users may queue. The veto
 * message reuses the description, so it lists the allowed names.
 */
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TaskMustBeQueuableByUsers : PersistenceRule<ServerTask, TaskResource>
    {
        public override string Description => "The task name must be one of: " + string.Join(", ", BuiltInTasks.TasksThatCanBeQueuedByUsers());

        protected override void AfterMapBeforeStore(ServerTask task, TaskResource resource, ISpecialRuleContext context)
        {
            if (!BuiltInTasks.TasksThatCanBeQueuedByUsers().Contains(task.Name))
                context.VetoResponse = ErrorResponse.BadRequest(Description);
        }
    }
}
