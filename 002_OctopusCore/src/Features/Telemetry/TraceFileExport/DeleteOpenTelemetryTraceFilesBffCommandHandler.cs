/*
 * Handles a command to delete exported OpenTelemetry trace files. It loads the trace file export
 * configuration and refuses while export is enabled. It then checks that the caller may update
 * that configuration, and finally deletes the files in the export directory under the telemetry
 * directory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Features.Telemetry.TraceFileExport.MessageContracts;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Model.Configuration.OpenTelemetry;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Telemetry.TraceFileExport;

public class DeleteOpenTelemetryTraceFilesBffCommandHandler :
    IHandleCommand<DeleteOpenTelemetryTraceFilesBffCommand, DeleteOpenTelemetryTraceFilesBffResponse>
{
    private readonly ILogger logger;
    private readonly IReadOnlyDocumentStore<OpenTelemetryTraceFileExportConfiguration, string> traceFileExportConfigurationStore;
    private readonly IAccessChecker<OpenTelemetryTraceFileExportConfiguration> accessChecker;
    private readonly IOctopusPaths octopusPaths;

    public DeleteOpenTelemetryTraceFilesBffCommandHandler(ILogger logger,
        IReadOnlyDocumentStore<OpenTelemetryTraceFileExportConfiguration, string> traceFileExportConfigurationStore,
        IAccessChecker<OpenTelemetryTraceFileExportConfiguration> accessChecker,
        IOctopusPaths octopusPaths)
    {
        this.logger = logger;
        this.traceFileExportConfigurationStore = traceFileExportConfigurationStore;
        this.accessChecker = accessChecker;
        this.octopusPaths = octopusPaths;
    }

    public async Task<DeleteOpenTelemetryTraceFilesBffResponse> Handle(DeleteOpenTelemetryTraceFilesBffCommand bffCommand,
        CancellationToken cancellationToken)
    {
        // The export configuration is a single document read under a fixed id.
        var configuration = await traceFileExportConfigurationStore.GetAsync(
            "opentelemetry-trace-file-export", cancellationToken);

        // This check runs before the access check, so even a caller without update permission gets
        // this DomainException while export is on.
        if (configuration.EffectiveValues.Enabled)
        {
            throw new DomainException("Cannot delete trace files while trace file export is enabled. Please disable trace file export and try again.");
        }

        // Permission is asserted before any file is touched, so a denied caller deletes nothing.
        accessChecker.AssertCanUpdate(configuration);

        // The output directory is derived from the configured telemetry directory, so deletion
        // targets the same place the export writes to.
        var outputDirectory = OpenTelemetryTraceFileExportOutputDirectory.GetFromTelemetryDirectory(octopusPaths.TelemetryDirectory);
        TraceFileRetention.DeleteAll(outputDirectory, logger);

        return new DeleteOpenTelemetryTraceFilesBffResponse();
    }
}
