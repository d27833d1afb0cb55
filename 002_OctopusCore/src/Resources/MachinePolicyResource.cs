/*
 * Gathers all machine policy settings into one named, space-scoped resource for JSON transport.
 * The constructor pre-creates the five nested policy resources so a new instance never starts with
 * them null, while the package cache retention policy starts null. JsonProperty Order values fix
 * the serialized property order, and ObjectCreationHandling.Replace makes Json.NET assign freshly
 * deserialized nested policies instead of filling in the ones the constructor made.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources
{
    public class MachinePolicyResource : Resource<string>, INamedResource, IHaveSpaceResource
    {
        /// <summary>
        /// Each nested default carries its type's own initial values, for example a one-hour
        /// cleanup delay and 2.5-minute RPC retry durations.
        /// </summary>
        public MachinePolicyResource()
        {
            MachineHealthCheckPolicy = new MachineHealthCheckPolicyResource();
            MachineConnectivityPolicy = new MachineConnectivityPolicyResource();
            MachineCleanupPolicy = new MachineCleanupPolicyResource();
            MachineUpdatePolicy = new MachineUpdatePolicyResource();
            MachineRpcCallRetryPolicy = new MachineRpcCallRetryPolicyResource();
        }

        [JsonProperty(Order = 2)]
        public string Name { get; set; } = null!;

        [JsonProperty(Order = 20)]
        public string Description { get; set; } = null!;

        [JsonProperty(Order = 25)]
        public bool IsDefault { get; set; }

        /// <summary>
        /// Replace makes Json.NET construct a new nested object from the JSON and assign it, rather
        /// than populating the instance created in the constructor.
        /// </summary>
        [JsonProperty(Order = 30, ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public MachineHealthCheckPolicyResource MachineHealthCheckPolicy { get; set; } = null!;

        [JsonProperty(Order = 40, ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public MachineConnectivityPolicyResource MachineConnectivityPolicy { get; set; } = null!;

        [JsonProperty(Order = 45, ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public MachineCleanupPolicyResource MachineCleanupPolicy { get; set; } = null!;

        [JsonProperty(Order = 50, ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public MachineUpdatePolicyResource MachineUpdatePolicy { get; set; } = null!;

        [JsonProperty(Order = 55, ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public MachineRpcCallRetryPolicyResource MachineRpcCallRetryPolicy { get; set; } = null!;

        /// <summary>
        /// Nullable and not pre-created; JSON without this property leaves it null.
        /// </summary>
        [JsonProperty(Order = 58)]
        public MachinePackageCacheRetentionPolicyResource? MachinePackageCacheRetentionPolicy { get; set; }

        [JsonProperty(Order = 60)]
        public TimeSpan PollingRequestQueueTimeout { get; set; }

        [JsonProperty(Order = 62)]
        public TimeSpan ConnectionRetrySleepInterval { get; set; }
        
        [JsonProperty(Order = 63)]
        public int ConnectionRetryCountLimit { get; set; }
        
        [JsonProperty(Order = 64)]
        public TimeSpan ConnectionRetryTimeLimit { get; set; }
        
        [JsonProperty(Order = 65)]
        public TimeSpan ConnectionConnectTimeout { get; set; }

        /// <summary>
        /// The null! initializer only silences nullable warnings; the value stays null until
        /// assigned.
        /// </summary>
        public SpaceId SpaceId { get; set; } = null!;
    }
}
