/*
 * Reports the number of machine policies, in one space or in the whole system, under the key
 * "machinepolicies". Both methods delegate to the injected document counter and wrap its
 * synchronous result in a key-value pair. The cancellation token is not passed on.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class MachinePoliciesCountCollector : ISpaceTelemetryCollector
    {
        private readonly ICountDocuments<MachinePolicy, string> machinePoliciesCounter;

        public MachinePoliciesCountCollector(ICountDocuments<MachinePolicy, string> machinePoliciesCounter)
        {
            this.machinePoliciesCounter = machinePoliciesCounter;
        }

        public string TelemetryKey => "machinepolicies";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // to make method effectively asynchronous without needing cancellation token

            // SpaceWideCount is called synchronously, so the count is already taken when the
            // returned task completes.
            return KeyValuePair.Create(TelemetryKey, (object)machinePoliciesCounter.SpaceWideCount(spaceId));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // to make method effectively asynchronous without needing cancellation token

            return KeyValuePair.Create(TelemetryKey, (object)machinePoliciesCounter.SystemWideCount());
        }
    }
}
