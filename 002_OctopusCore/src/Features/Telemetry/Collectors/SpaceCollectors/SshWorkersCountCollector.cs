/*
 * Counts the workers whose DeploymentTargetType equals the Ssh target type's Id, either in the
 * store returned by ForSpace for one space or across all space partitions, and reports the count
 * as an int under the key sshworkers. The two public methods differ only in how they scope the
 * worker store before calling GetSshWorkersCount.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Threading;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class SshWorkersCountCollector : ISpaceTelemetryCollector
    {
        private readonly IDocumentStore<Worker, string> workerDocumentStore;

        public SshWorkersCountCollector(IDocumentStore<Worker, string> workerDocumentStore)
        {
            this.workerDocumentStore = workerDocumentStore;
        }

        public string TelemetryKey => "sshworkers";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var key = TelemetryKey;
            var count = await GetSshWorkersCount(workerDocumentStore.ForSpace(spaceId), cancellationToken);
            // The int count is boxed into the object value of the entry.
            return new KeyValuePair<string, object>(key, count);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var key = TelemetryKey;
            var count = await GetSshWorkersCount(workerDocumentStore.ForAllSpacePartitions(), cancellationToken);
            return new KeyValuePair<string, object>(key, count);
        }

        /// <summary>
        /// The filter and count run through CountAsync on the query; an empty scope gives 0, so the
        /// key is still reported.
        /// </summary>
        static async Task<int> GetSshWorkersCount(IDocumentStore<Worker, string> scopedStore, CancellationToken cancellationToken)
        {
            return await scopedStore.Query().Where(w => w.DeploymentTargetType == DeploymentTargetType.Ssh.Id).CountAsync(cancellationToken);
        }
    }
}
