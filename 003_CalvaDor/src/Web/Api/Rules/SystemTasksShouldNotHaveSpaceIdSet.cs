/*
 * Rejects a task request whose name is in the built-in system task list while its space id is set.
 */
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class SystemTasksShouldNotHaveSpaceIdSet : PersistenceRule<ServerTask, TaskResource>
    {
        /// <summary>
        /// The description lists the tasks users can queue, while the check itself uses the system
        /// task list.
        /// </summary>
        public override string Description => "The task name must be one of: " + string.Join(", ", BuiltInTasks.TasksThatCanBeQueuedByUsers());

        protected override void BeforeMap(ServerTask model, TaskResource resource, ISpecialRuleContext context)
        {
            if (BuiltInTasks.SystemTasks().Contains(resource.Name) && resource.SpaceId != null)
            {
                context.VetoResponse = ErrorResponse.BadRequest($"'{resource.Name}' is a system task and hence it cannot be scoped to a space.");
            }
        }
    }
}
