/*
 * Wraps the configuration store for the telemetry document, exposing only the endpoint getter and
 * setter. Id ties the store to the same singleton key the document is constructed with.
 */
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config
{
    public class BehaviouralTelemetryConfigurationStore : ConfigurationDocumentStore<BehaviouralTelemetryConfiguration>, IBehaviouralTelemetryConfigurationStore
    {
        public BehaviouralTelemetryConfigurationStore(IConfigurationStore configurationStore) : base(configurationStore)
        {
        }

        public override string Id => BehaviouralTelemetryConfiguration.SingletonId;

        public string GetEndpoint()
            => GetProperty(p => p.Endpoint);

        /// <summary>
        /// The parameter is nullable, so passing null stores a null endpoint on the singleton
        /// document.
        /// </summary>
        public void SetEndpoint(string? url)
        {
            SetProperty(p => p.Endpoint = url);
        }
    }
}
