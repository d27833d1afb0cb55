/*
 * Reports three machine counts at once (total, enabled and disabled) for one space or for the
 * whole system. They are returned as a dictionary keyed by "machines", "machines.active" and
 * "machines.disabled". Each value comes from a separate call to the deployment target counter, and
 * the two sub-counts are filtered on IsDisabled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class MachinesCountCollector : ISpaceTelemetryCollectionCollector
    {
        private readonly ICountDocuments<DeploymentTarget, string> machinesCounter;

        public string TelemetryKey => "machines";
        /// <summary>
        /// The sub-keys are built from TelemetryKey, so renaming it renames all three entries.
        /// </summary>
        public string TelemetryActiveKey => TelemetryKey + ".active";
        public string TelemetryDisabledKey => TelemetryKey + ".disabled";

        public MachinesCountCollector(ICountDocuments<DeploymentTarget, string> machinesCounter)
        {
            this.machinesCounter = machinesCounter;
        }

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId,  CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // to make method effectively asynchronous without needing cancellation token

            var dict = new Dictionary<string, object>();
            // Dictionary.Add throws on a duplicate key, so the three keys must stay distinct.
            dict.Add(TelemetryKey, machinesCounter.SpaceWideCount(spaceId));
            dict.Add(TelemetryActiveKey, machinesCounter.SpaceWideCount(spaceId, p => !p.IsDisabled));
            dict.Add(TelemetryDisabledKey, machinesCounter.SpaceWideCount(spaceId, p => p.IsDisabled));
            return dict;
        }

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // to make method effectively asynchronous without needing cancellation token

            var dict = new Dictionary<string, object>();
            dict.Add(TelemetryKey, machinesCounter.SystemWideCount());
            dict.Add(TelemetryActiveKey, machinesCounter.SystemWideCount(p => !p.IsDisabled));
            dict.Add(TelemetryDisabledKey, machinesCounter.SystemWideCount(p => p.IsDisabled));
            return dict;
        }
    }
}
