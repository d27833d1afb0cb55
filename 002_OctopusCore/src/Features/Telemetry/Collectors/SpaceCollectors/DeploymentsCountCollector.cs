/*
 * Reports the number of deployment history documents under the key deployments, taken from an
 * injected document counter rather than a query.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class DeploymentsCountCollector  : ISpaceTelemetryCollector
    {
        /// <summary>
        /// Counter for DeploymentHistory documents; no store query or filtering happens in this
        /// class.
        /// </summary>
        readonly ICountDocuments<DeploymentHistory, DeploymentId> deploymentsCounter;

        public DeploymentsCountCollector(ICountDocuments<DeploymentHistory, DeploymentId> deploymentsCounter)
        {
            this.deploymentsCounter = deploymentsCounter;
        }

        public string TelemetryKey => "deployments";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Lets the async method complete without real asynchronous work; the counter call
            // itself is synchronous.
            await Task.CompletedTask;

            // SpaceWideCount limits the count to the given space, while the all-spaces method
            // below uses SystemWideCount.
            return new KeyValuePair<string, object>(TelemetryKey, deploymentsCounter.SpaceWideCount(spaceId));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            return new KeyValuePair<string, object>(TelemetryKey, deploymentsCounter.SystemWideCount());
        }
    }
}
