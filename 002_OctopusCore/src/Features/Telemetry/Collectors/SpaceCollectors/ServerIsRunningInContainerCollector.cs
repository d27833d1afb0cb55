/*
 * Reports the value of OctopusApplication.IsRunningInContainer under the key
 * serverisrunningincontainer; the space argument is not used, so both methods return the same
 * entry.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Threading;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ServerIsRunningInContainerCollector : ISpaceTelemetryCollector
    {
        public string TelemetryKey => "serverisrunningincontainer";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Awaiting an already completed task gives the async method an await without doing
            // asynchronous work, so the result is ready at once.
            await Task.CompletedTask;
            return new KeyValuePair<string, object>(TelemetryKey, OctopusApplication.IsRunningInContainer);
        }

        /// <summary>
        /// Same value as CollectForSpace, since it reads a static property that takes no space.
        /// </summary>
        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return new KeyValuePair<string, object>(TelemetryKey, OctopusApplication.IsRunningInContainer);
        }
    }
}
