/*
 * Counts listening deployment targets that run Bash, have a recorded health status and do not
 * report a Mac operating system, either in one space or across all spaces. Both collect methods
 * scope the deployment target store and pass it to one shared static query, so the filters are the
 * same for both scopes. The count runs in the database through CountAsync and is reported under
 * one telemetry key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ListeningLinuxMachinesCountCollector : ISpaceTelemetryCollector
    {
        private readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public ListeningLinuxMachinesCountCollector(IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public string TelemetryKey => "listeninglinuxmachines";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var key = TelemetryKey;

            // ForSpace limits the store to the given space before the shared query is built on it.
            var result = await GetListeningLinuxMachinesCount(deploymentTargetDocumentStore.ForSpace(spaceId), cancellationToken);

            return KeyValuePair.Create(key, (object)result);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var key = TelemetryKey;

            var result = await GetListeningLinuxMachinesCount(deploymentTargetDocumentStore.ForAllSpacePartitions(), cancellationToken);

            return KeyValuePair.Create(key, (object)result);
        }

        /// <summary>
        /// Each Where narrows the same query before the count. The target type must be the
        /// listening endpoint's type id, the shell name must equal the Bash syntax name, the JSON
        /// Health.Status field must not be null, and the operating system string must not contain
        /// "Mac OS X". Linux is not matched directly here: it is any Bash target that remains once
        /// Mac is excluded.
        /// </summary>
        static async Task<int> GetListeningLinuxMachinesCount(IDocumentStore<DeploymentTarget, string> scopedStore, CancellationToken cancellationToken)
        {
            var listeningLinuxTargetsCount = await scopedStore
                                                   .Query()
                                                   .Where(t => t.DeploymentTargetType == ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType.Id)
                                                   .Where(m => m.ShellName == ScriptSyntax.Bash.ToString())
                                                   .WhereJsonFieldNotNull("$.Health.Status")
                                                   .Where(t => !t.OperatingSystem.Contains("Mac OS X"))
                                                   .CountAsync(cancellationToken);
            return listeningLinuxTargetsCount;
        }
    }
}
