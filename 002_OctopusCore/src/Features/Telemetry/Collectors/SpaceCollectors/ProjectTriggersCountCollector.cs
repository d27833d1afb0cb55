/*
 * Reports the number of project triggers under "projecttriggers", either for one space or
 * system-wide, by delegating to the document counter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ProjectTriggersCountCollector : ISpaceTelemetryCollector
    {
        private readonly ICountDocuments<ProjectTrigger, string> projectTriggersCounter;

        public ProjectTriggersCountCollector(ICountDocuments<ProjectTrigger, string> projectTriggersCounter)
        {
            this.projectTriggersCounter = projectTriggersCounter;
        }

        public string TelemetryKey => "projecttriggers";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The counter call is synchronous. The preceding await on a completed task never
            // suspends, so the method finishes on the calling thread.
            return new KeyValuePair<string, object>(TelemetryKey, projectTriggersCounter.SpaceWideCount(spaceId));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return new KeyValuePair<string, object>(TelemetryKey, projectTriggersCounter.SystemWideCount());
        }
    }
}
