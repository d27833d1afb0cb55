/*
 * Message contract with a single flag saying whether maintenance mode is on.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class MaintenanceConfigurationResource : Resource
    {
        public bool IsInMaintenanceMode { get; set; }
    }
}
