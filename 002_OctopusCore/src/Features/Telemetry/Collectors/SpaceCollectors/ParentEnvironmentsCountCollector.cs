/*
 * Reports the number of parent deployment environments, in one space or system-wide, under the key
 * "parentenvironments". Both methods call the injected document counter synchronously and box the
 * int result into a key-value pair, so the count is finished by the time the task is returned.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ParentEnvironmentsCountCollector : ISpaceTelemetryCollector
    {
        private readonly ICountDocuments<ParentDeploymentEnvironment, string> environmentsCounter;

        public ParentEnvironmentsCountCollector(ICountDocuments<ParentDeploymentEnvironment, string> environmentsCounter)
        {
            this.environmentsCounter = environmentsCounter;
        }

        public string TelemetryKey => "parentenvironments";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // to make method effectively asynchronous without needing cancellation token

            // SpaceWideCount limits the count to the given space, while SystemWideCount below
            // counts across all spaces.
            return KeyValuePair.Create(TelemetryKey, (object)environmentsCounter.SpaceWideCount(spaceId));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // to make method effectively asynchronous without needing cancellation token

            return KeyValuePair.Create(TelemetryKey, (object)environmentsCounter.SystemWideCount());
        }
    }
}
