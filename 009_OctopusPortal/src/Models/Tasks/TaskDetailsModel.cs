/*
 * Pairs a task's display model with its decoded output; TaskModelBuilder builds the first from the
 * task and TaskOutputModelBuilder builds the second from its log attachment.
 */
using Raven.Abstractions.Data;

namespace Octopus.Portal.Models.Tasks
{
    public class TaskDetailsModel
    {
        public TaskModel Task { get; set; }
        public TaskOutputModel TaskOutput { get; set; }
    }

    public class TaskDetailsModelBuilder
    {
        public TaskDetailsModel CreateFrom(Octopus.Core.Model.Task task, Attachment output)
        {
            return new TaskDetailsModel {
                Task = new TaskModelBuilder().CreateFrom(task),
                TaskOutput = new TaskOutputModelBuilder().CreateFrom(output)
            };
        }
    }
}
