/*
 * Message-contract resource, named through INamedResource, holding status fields: last-seen time,
 * offline and maintenance flags, task capacity and version.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class LoadBalancerPingResource : Resource, INamedResource
    {
        public string Name { get; set; }

        public DateTimeOffset? LastSeen { get; set; }

        public bool IsOffline { get; set; }

        public int MaxConcurrentTasks { get; set; }

        public bool IsInMaintenanceMode { get; set; }

        public string Version { get; set; }
    }
}
