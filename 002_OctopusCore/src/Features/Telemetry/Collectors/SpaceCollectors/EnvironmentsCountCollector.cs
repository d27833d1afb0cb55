/*
 * Reports the number of static deployment environments under the key environments, using an
 * injected document counter per space or system-wide.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class EnvironmentsCountCollector : ISpaceTelemetryCollector
    {
        /// <summary>
        /// Typed to StaticDeploymentEnvironment; ephemeral environments are reported by a separate
        /// collector with its own key.
        /// </summary>
        readonly ICountDocuments<StaticDeploymentEnvironment, string> environmentsCounter;

        public EnvironmentsCountCollector(ICountDocuments<StaticDeploymentEnvironment, string> environmentsCounter)
        {
            this.environmentsCounter = environmentsCounter;
        }

        public string TelemetryKey => "environments";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Completes immediately; both collect methods return synchronously computed counts
            // inside an async signature.
            await Task.CompletedTask;

            return new KeyValuePair<string, object>(TelemetryKey, environmentsCounter.SpaceWideCount(spaceId));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // SystemWideCount spans every space, unlike SpaceWideCount above.
            return new KeyValuePair<string, object>(TelemetryKey, environmentsCounter.SystemWideCount());
        }
    }
}
