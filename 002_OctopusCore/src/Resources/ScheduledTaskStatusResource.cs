/*
 * Message contract giving a scheduled task's name and whether it is enabled.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class ScheduledTaskStatusResource : Resource, INamedResource
    {
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
    }
}
