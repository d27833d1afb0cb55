/*
 * Message contract reporting whether the scheduler is running, with a status for each task.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class SchedulerStatusResource : Resource
    {
        public bool IsRunning { get; set; }
        public ScheduledTaskStatusResource[] TaskStatus { get; set; }
    }
}
