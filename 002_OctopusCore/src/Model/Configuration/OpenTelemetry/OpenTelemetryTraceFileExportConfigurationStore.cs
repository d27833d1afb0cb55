/*
 * Loads and saves the trace file export configuration document through the base configuration
 * document store, using the document's singleton id. GetConfiguration and ChangeConfiguration are
 * thin async wrappers over the base load and save calls, and they pass the cancellation token
 * straight through.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Model.Configuration.OpenTelemetry
{
    public class OpenTelemetryTraceFileExportConfigurationStore(IConfigurationStore configurationStore) : ConfigurationDocumentStore<OpenTelemetryTraceFileExportConfiguration>(configurationStore), IOpenTelemetryTraceFileExportConfigurationStore
    {
        public override string Id => OpenTelemetryTraceFileExportConfiguration.SingletonId;

        public async Task<OpenTelemetryTraceFileExportConfiguration> GetConfiguration(CancellationToken cancellationToken)
        {
            return await GetConfigurationAsync(cancellationToken);
        }

        public async Task ChangeConfiguration(OpenTelemetryTraceFileExportConfiguration configuration, CancellationToken cancellationToken)
        {
            await SetConfiguration(configuration, cancellationToken);
        }
    }
}
