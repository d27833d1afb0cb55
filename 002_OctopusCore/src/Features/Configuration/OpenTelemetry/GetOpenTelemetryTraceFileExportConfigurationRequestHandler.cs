/*
 * Answers a request for the trace file export settings by loading one configuration document from
 * a read-only store under a fixed key. It then copies three of that document's effective values
 * into the response. The handler keeps no state besides the injected store, and the request itself
 * carries no input.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;
using Octopus.Core.Model.Configuration.OpenTelemetry;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.OpenTelemetry;

public class GetOpenTelemetryTraceFileExportConfigurationRequestHandler : IHandleRequest<GetOpenTelemetryTraceFileExportConfigurationRequest,
    GetOpenTelemetryTraceFileExportConfigurationResponse>
{
    private IReadOnlyDocumentStore<OpenTelemetryTraceFileExportConfiguration, string> traceFileExportConfigurationStore;

    public GetOpenTelemetryTraceFileExportConfigurationRequestHandler(
        IReadOnlyDocumentStore<OpenTelemetryTraceFileExportConfiguration, string> readOnlyTraceFileExportConfigurationDocumentStore)
    {
        traceFileExportConfigurationStore = readOnlyTraceFileExportConfigurationDocumentStore;
    }

    public async Task<GetOpenTelemetryTraceFileExportConfigurationResponse> Handle(
        GetOpenTelemetryTraceFileExportConfigurationRequest request,
        CancellationToken cancellationToken)
    {
        // The key is a fixed literal, so every request reads the same single document; any other
        // key would be a separate document this handler never sees.
        var configuration = await traceFileExportConfigurationStore.GetAsync("opentelemetry-trace-file-export", cancellationToken);
        // The response takes EffectiveValues from the loaded document, not its other members, so
        // callers get Enabled, MaxStorageSizeMegabytes and RetentionDays as that object resolves
        // them.
        var values = configuration.EffectiveValues;

        return new GetOpenTelemetryTraceFileExportConfigurationResponse(values.Enabled, values.MaxStorageSizeMegabytes, values.RetentionDays);
    }
}
