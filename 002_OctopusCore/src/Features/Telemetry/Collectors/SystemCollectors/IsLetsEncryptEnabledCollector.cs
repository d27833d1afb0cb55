/*
 * Reports whether Let's Encrypt certificate management is switched on, by reading the singleton
 * configuration document.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class IsLetsEncryptEnabledCollector : ISystemTelemetryCollector
    {
        private readonly IDocumentStore<LetsEncryptConfiguration, string> letsEncryptConfigurationStore;

        public IsLetsEncryptEnabledCollector(IDocumentStore<LetsEncryptConfiguration, string> letsEncryptConfigurationStore)
        {
            this.letsEncryptConfigurationStore = letsEncryptConfigurationStore;
        }

        public string TelemetryKey => "letsencrypt";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            // GetOrNullAsync together with ?. and ?? turns a missing document into false. An
            // instance that never saved this configuration therefore reports false instead of
            // failing.
            var enabled = (await letsEncryptConfigurationStore.GetOrNullAsync(LetsEncryptConfiguration.SingletonId, cancellationToken))?.Enabled ?? false;
            return new KeyValuePair<string, object>(TelemetryKey, enabled);
        }
    }
}
