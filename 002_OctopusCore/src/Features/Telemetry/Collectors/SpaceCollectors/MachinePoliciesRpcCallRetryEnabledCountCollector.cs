/*
 * Counts machine policies that have RPC call retries turned on, in one space or across all space
 * partitions. Each method scopes the read-only policy store, filters on the JSON field
 * MachineRpcCallRetryPolicy.Enabled and counts in the database, passing the cancellation token
 * through. The two methods repeat the same query and differ only in the scoping call, so a change
 * to the filter has to be made in both.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class MachinePoliciesRpcCallRetryEnabledCountCollector : ISpaceTelemetryCollector
    {
        private readonly IReadOnlyDocumentStore<MachinePolicy, string> machinePoliciesDocumentStore;

        public MachinePoliciesRpcCallRetryEnabledCountCollector(IReadOnlyDocumentStore<MachinePolicy, string> machinePoliciesDocumentStore)
        {
            this.machinePoliciesDocumentStore = machinePoliciesDocumentStore;
        }

        public string TelemetryKey => "machinepoliciesrpccallretryenabled";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var machinePoliciesRpcCallRetryEnabledCount = await machinePoliciesDocumentStore.ForSpace(spaceId)
                                                                                             .Query()
                                                                                             .WhereJsonFieldEquals("$.MachineRpcCallRetryPolicy.Enabled", "true")
                                                                                             .CountAsync(cancellationToken);

            return KeyValuePair.Create(TelemetryKey, (object)machinePoliciesRpcCallRetryEnabledCount);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            // ForAllSpacePartitions removes the space restriction, so policies from every space
            // add up to one number.
            var machinePoliciesRpcCallRetryEnabledCount = await machinePoliciesDocumentStore.ForAllSpacePartitions()
                                                                                             .Query()
                                                                                             .WhereJsonFieldEquals("$.MachineRpcCallRetryPolicy.Enabled", "true")
                                                                                             .CountAsync(cancellationToken);

            return KeyValuePair.Create(TelemetryKey, (object)machinePoliciesRpcCallRetryEnabledCount);
        }
    }
}
