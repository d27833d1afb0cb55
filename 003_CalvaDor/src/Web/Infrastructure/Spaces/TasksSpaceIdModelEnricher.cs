/*
 * Sets a server task's SpaceId from its resource. Tasks whose name is in the list of space tasks
 * that users can queue must end up with a space. Every other task has its SpaceId cleared to null.
 */
using System;
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class TasksSpaceIdModelEnricher : IModelEnricher<TaskResource, ServerTask>
    {
        public void EnrichModel(ServerTask model, TaskResource resource)
        {
            if (BuiltInTasks.SpaceTasksThatCanBeQueuedByUsers().Contains(resource.Name))
            {
                // The model's existing SpaceId takes priority over the resource's; e.g. model null
                // and resource "Spaces-1" gives "Spaces-1".
                var spaceId = model.SpaceId ?? resource.SpaceId;
                if (string.IsNullOrEmpty(spaceId))
                {
                    throw new InvalidOperationException("Cannot create a " + resource.Name + " task without specifying a space scope");
                }

                model.SpaceId = spaceId;
            }
            else
            {
                model.SpaceId = null;
            }
        }
    }
}
