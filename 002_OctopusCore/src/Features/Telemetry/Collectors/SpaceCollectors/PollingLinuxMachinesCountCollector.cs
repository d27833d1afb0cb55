/*
 * Counts polling deployment targets that run Bash, have a recorded health status and do not report
 * a Mac operating system, for one space or across all spaces. The two collect methods scope the
 * deployment target store and pass it to a shared static query. That query counts in the database
 * and passes the cancellation token through. Its filters match the listening-machine count except
 * for the target type id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class PollingLinuxMachinesCountCollector : ISpaceTelemetryCollector
    {
        private readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public PollingLinuxMachinesCountCollector(IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public string TelemetryKey => "pollinglinuxmachines";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var key = TelemetryKey;

            var result = await GetPollingLinuxMachinesCount(deploymentTargetDocumentStore.ForSpace(spaceId), cancellationToken);

            return KeyValuePair.Create(key, (object)result);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var key = TelemetryKey;

            // ForAllSpacePartitions drops the space filter so every space contributes to one
            // total.
            var result = await GetPollingLinuxMachinesCount(deploymentTargetDocumentStore.ForAllSpacePartitions(), cancellationToken);

            return KeyValuePair.Create(key, (object)result);
        }

        /// <summary>
        /// The filters apply in order: the polling endpoint type id, a shell name equal to the Bash
        /// syntax name, a non-null JSON Health.Status, and an operating system string without "Mac
        /// OS X". A Bash target on any other system is therefore counted here as Linux.
        /// </summary>
        static async Task<int> GetPollingLinuxMachinesCount(IDocumentStore<DeploymentTarget, string> scopedStore, CancellationToken cancellationToken)
        {
            var pollingLinuxTargetsCount = await scopedStore
                                                   .Query()
                                                   .Where(t => t.DeploymentTargetType == PollingTentacleEndpoint.PollingTentacleDeploymentTargetType.Id)
                                                   .Where(m => m.ShellName == ScriptSyntax.Bash.ToString())
                                                   .WhereJsonFieldNotNull("$.Health.Status")
                                                   .Where(t => !t.OperatingSystem.Contains("Mac OS X"))
                                                   .CountAsync(cancellationToken);
            return pollingLinuxTargetsCount;
        }
    }
}
