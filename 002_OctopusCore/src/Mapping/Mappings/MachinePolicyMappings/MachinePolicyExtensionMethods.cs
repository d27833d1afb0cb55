/*
 * Maps a machine policy to its API resource. It copies the connection timeout and retry settings
 * and converts each nested policy (cleanup, connectivity, health check, update, RPC retry and
 * package cache retention) through its own mapping method. Links to the policy and to the machines
 * and workers that use it are added only when the policy has an Id.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Policies;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.MachinePolicyMappings
{
    public static class MachinePolicyExtensionMethods
    {
        public static MachinePolicyResource ToMachinePolicyResource(this MachinePolicy source)
        {
            var metadata = source.GetMetadata();
            // The scalar connection settings are copied unchanged. Only the nested policies go
            // through conversion methods.
            var resource = new MachinePolicyResource
            {
                Id = source.Id,
                ConnectionConnectTimeout = source.ConnectionConnectTimeout,
                ConnectionRetryCountLimit = source.ConnectionRetryCountLimit,
                ConnectionRetrySleepInterval = source.ConnectionRetrySleepInterval,
                ConnectionRetryTimeLimit = source.ConnectionRetryTimeLimit,
                Description = source.Description,
                IsDefault = source.IsDefault,
                MachineCleanupPolicy = source.MachineCleanupPolicy.ToMachineCleanupPolicyResource(),
                MachineConnectivityPolicy = source.MachineConnectivityPolicy.ToMachineConnectivityPolicyResource(),
                MachineHealthCheckPolicy = source.MachineHealthCheckPolicy.ToMachineHealthCheckPolicyResource(),
                MachineUpdatePolicy = source.MachineUpdatePolicy.ToMachineUpdatePolicyResource(),
                MachineRpcCallRetryPolicy = source.MachineRpcCallRetryPolicy.ToMachineRpcCallRetryPolicyResource(),
                MachinePackageCacheRetentionPolicy = source.MachinePackageCacheRetentionPolicy.ToResource(),
                Name = source.Name,
                PollingRequestQueueTimeout = source.PollingRequestQueueTimeout,
                SpaceId = source.SpaceId,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };

            // A policy with a null or empty Id gets no links, because there is no id to put into
            // the URLs.
            if (!string.IsNullOrEmpty(source.Id))
            {
                // All three links are resolved against routes for the policy's own space.
                var routes = Route.Api.ForSpace(source.SpaceId);
                resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.MachinePolicies.Get, new { id = source.Id }))
                    .Add("Machines", UrlTemplate.Resolve(routes.MachinePolicies.Machines, new { id = source.Id }))
                    .Add("Workers", UrlTemplate.Resolve(routes.MachinePolicies.Workers, new { id = source.Id }));
            }

            return resource;
        }
    }
}
