/*
 * Record wrapping one pipeline instance; Value is null when no pipeline is passed.
 */
using Octopus.CoreUtilities;

namespace Octopus.Core.Features.Telemetry.TraceFileExport;

public record OpenTelemetryTraceFileExportPipelineProvider(IOpenTelemetryTraceFileExportPipeline Value = null!);
