/*
 * Exposes the current OpenTelemetry trace file export state through one read-only property.
 */
namespace Octopus.Core.Features.Configuration.OpenTelemetry
{
    public interface IOpenTelemetryTraceFileExportStateProvider
    {
        OpenTelemetryTraceFileExportState State { get; }
    }
}
