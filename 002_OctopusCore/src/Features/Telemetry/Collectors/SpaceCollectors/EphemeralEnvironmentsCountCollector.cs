/*
 * Reports the number of ephemeral deployment environments under the key ephemeralenvironments, per
 * space or system-wide, through an injected document counter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class EphemeralEnvironmentsCountCollector : ISpaceTelemetryCollector
    {
        /// <summary>
        /// Named like the static environment counter but typed to EphemeralDeploymentEnvironment,
        /// which is what keeps the two reports apart.
        /// </summary>
        readonly ICountDocuments<EphemeralDeploymentEnvironment, string> environmentsCounter;

        public EphemeralEnvironmentsCountCollector(ICountDocuments<EphemeralDeploymentEnvironment, string> environmentsCounter)
        {
            this.environmentsCounter = environmentsCounter;
        }

        public string TelemetryKey => "ephemeralenvironments";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Immediate completion; the count is read synchronously from the counter.
            await Task.CompletedTask;

            return new KeyValuePair<string, object>(TelemetryKey, environmentsCounter.SpaceWideCount(spaceId));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // System-wide total across all spaces, with the same key as the per-space result.
            return new KeyValuePair<string, object>(TelemetryKey, environmentsCounter.SystemWideCount());
        }
    }
}
