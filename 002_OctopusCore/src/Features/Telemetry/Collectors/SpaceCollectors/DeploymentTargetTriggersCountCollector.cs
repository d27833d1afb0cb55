/*
 * Counts project triggers whose TriggerType is TriggerTypes.AutoDeploy and reports the number
 * under a fixed telemetry key, for one space or across all space partitions. Both collect methods
 * scope the injected store and call one synchronous counting helper.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class DeploymentTargetTriggersCountCollector : ISpaceTelemetryCollector
    {
        readonly IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;

        public DeploymentTargetTriggersCountCollector(IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore)
        {
            this.projectTriggerDocumentStore = projectTriggerDocumentStore;
        }

        public string TelemetryKey => "deploymenttargettriggers";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Completes at once, so the method keeps its async signature while the count below
            // runs synchronously on the calling thread.
            await Task.CompletedTask;

            var count = GetDeploymentTriggersCount(projectTriggerDocumentStore.ForSpace(spaceId));
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            var count = GetDeploymentTriggersCount(projectTriggerDocumentStore.ForAllSpacePartitions());
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }

        int GetDeploymentTriggersCount(IReadOnlyDocumentStore<ProjectTrigger, string> scopedDocumentStore)
        {
            // Counts matches straight off Query() without building a list first; triggers of any
            // other type are not counted, and an empty scope gives 0.
            return scopedDocumentStore.Query()
                .Count(pt => pt.TriggerType == TriggerTypes.AutoDeploy );
        }
    }
}
