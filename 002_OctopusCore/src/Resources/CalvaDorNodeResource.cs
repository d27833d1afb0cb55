/*
 * Message contract describing a node by name, its limit on concurrent tasks and whether it is in
 * maintenance mode.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class CalvaDorNodeResource : Resource, INamedResource
    {
        public string Name { get; set; } = null!;
        public int MaxConcurrentTasks { get; set; }
        public bool IsInMaintenanceMode { get; set; }
    }
}
