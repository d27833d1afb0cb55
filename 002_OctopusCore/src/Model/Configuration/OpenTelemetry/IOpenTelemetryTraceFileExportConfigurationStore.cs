/*
 * Declares asynchronous, cancellable reading and replacing of the OpenTelemetry trace file export
 * configuration as one whole object.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Model.Configuration.OpenTelemetry;

public interface IOpenTelemetryTraceFileExportConfigurationStore
{
    Task<OpenTelemetryTraceFileExportConfiguration> GetConfiguration(CancellationToken cancellationToken);
    Task ChangeConfiguration(OpenTelemetryTraceFileExportConfiguration configuration,
        CancellationToken cancellationToken);
}
