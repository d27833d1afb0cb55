/*
 * Reports feature configuration by loading the singleton features document and letting that
 * document build the telemetry pair.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Features;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class FeaturesConfigurationCollector : ISystemTelemetryCollector
    {
        public string TelemetryKey => "featuresconfiguration";
        readonly IReadOnlyDocumentStore<FeaturesConfiguration, string> store;

        public FeaturesConfigurationCollector(IReadOnlyDocumentStore<FeaturesConfiguration, string> store)
        {
            this.store = store;
        }

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            var revisions = await store.GetAsync(FeaturesConfiguration.SingletonId, cancellationToken);
            // TelemetryKey is not used here. The returned pair, key included, is whatever
            // GetTelemetryData produces, so changing TelemetryKey alone does not change what is
            // sent.
            return revisions.GetTelemetryData();
        }
    }
}
