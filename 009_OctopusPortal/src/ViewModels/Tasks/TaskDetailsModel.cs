/*
 * Pairs a task's resource view with its parsed output log.
 */
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Tasks
{
    public class TaskDetailsModel
    {
        public TaskResource Task { get; set; }
        public TaskOutputModel TaskOutput { get; set; }
    }
}
