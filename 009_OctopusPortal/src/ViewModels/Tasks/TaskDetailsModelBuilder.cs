/*
 * Combines a task and its output attachment into one details model; a null attachment gives empty
 * output.
 */
using Octopus.Core.Model;
using Raven.Abstractions.Data;

namespace Octopus.Portal.ViewModels.Tasks
{
    public class TaskDetailsModelBuilder
    {
        public TaskDetailsModel CreateFrom(Task task, Attachment output)
        {
            return new TaskDetailsModel
            {
                Task = Models.TaskResource.CreateFrom(task),
                TaskOutput = new TaskOutputModelBuilder().CreateFrom(output),
            };
        }
    }
}
